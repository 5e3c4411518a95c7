namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The shell's modes; the names are reported to the server. MATCHINPUTS asks the shell for the
    /// mode that the cabinet's doors and keys require.
    /// </summary>
    public enum ModeSetting
    {
        BOOT,
        LIVE,
        DEMO,
        SERVICE,
        SERVICEDOOROPEN,
        CASHDOOROPEN,
        MANAGER,
        COLLECTOR,
        HANDPAY,
        ANTISHUDDER,
        ERROR,
        EXIT,
        MATCHINPUTS
    }
}
