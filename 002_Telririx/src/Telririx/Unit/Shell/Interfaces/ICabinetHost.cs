namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// What a cabinet reaches through its host.
    /// </summary>
    public interface ICabinetHost
    {
        IShell Shell { get; }

        IIO GetIO();
    }
}
