namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Loads and holds the service mode for the shell.
    /// </summary>
    public interface IServiceModeHost
    {
        /// <summary>
        /// Null until LoadPlugin has run.
        /// </summary>
        IMode Instance { get; }

        void LoadPlugin(string assemblyName);
    }
}
