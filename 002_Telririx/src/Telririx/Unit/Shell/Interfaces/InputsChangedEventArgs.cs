namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The whole input word after a change, and the bits that changed.
    /// </summary>
    public class InputsChangedEventArgs
    {
        public uint InputsState { get; private set; }

        public uint ChangedBits { get; private set; }

        public InputsChangedEventArgs(uint inputsState, uint changedBits)
        {
            this.InputsState = inputsState;
            this.ChangedBits = changedBits;
        }
    }
}
