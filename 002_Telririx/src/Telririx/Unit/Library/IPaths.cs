namespace Telririx.Unit.Library
{
    /// <summary>
    /// The unit's data folders, fixed once at start-up.
    /// </summary>
    public interface IPaths
    {
        /// <summary>
        /// This shell version's own data (settings, content state, wallet, IOU, tickets, item
        /// stores, the games' NVR files).
        /// </summary>
        string ShellVarsRoot { get; }

        /// <summary>
        /// The unit's data, kept across software versions (the registration file).
        /// </summary>
        string VarsRoot { get; }

        /// <summary>
        /// The backup module, or null when none is fitted.
        /// </summary>
        string BbmRoot { get; }
    }
}
