namespace Telririx.Unit.Library
{
    /// <summary>
    /// How WindowsController.ExitWindows ends the session; the values are the Windows EWX_ flags.
    /// </summary>
    public enum RestartOptions
    {
        Reboot = 0x02
    }
}
