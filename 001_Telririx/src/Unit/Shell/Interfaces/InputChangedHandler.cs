/*
 * Handlers for changes to all inputs or to one input, and a short-backed input status: Unknown
 * zero, Open one, Closed two.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public delegate void InputsChangedHandler(object sender, InputsChangedEventArgs args);

    public delegate void InputChangedHandler(object sender, InputChangedEventArgs args);

    public enum InputStatus : short
    {
        Unknown,
        Open,
        Closed
    }
}
