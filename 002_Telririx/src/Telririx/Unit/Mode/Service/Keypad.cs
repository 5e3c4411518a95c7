namespace Telririx.Unit.Mode.Service
{
    /// <summary>
    /// The service screens' keypad: the shell's keypad.
    /// </summary>
    public class Keypad : Telririx.Unit.UserControls.Keypad
    {
    }
}
