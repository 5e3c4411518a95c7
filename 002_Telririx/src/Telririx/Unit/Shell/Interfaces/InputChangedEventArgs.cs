namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Argument of InputChangedHandler.
    /// </summary>
    public class InputChangedEventArgs
    {
    }
}
