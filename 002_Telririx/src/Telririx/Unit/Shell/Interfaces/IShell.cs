namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The shell as seen by the modes, screens, cabinets and the game server: its hardware, money,
    /// settings and content, and the calls that change mode or report play.
    /// </summary>
    public interface IShell
    {
        IIO IO { get; }

        IWallet Wallet { get; }

        ISettings Settings { get; }

        /// <summary>
        /// The cabinet in use, not its host.
        /// </summary>
        ICabinet Cabinet { get; }

        IBlackbox Blackbox { get; }

        IMediaPlayer MediaPlayer { get; }

        IMenuManager MenuManager { get; }

        IItemStoreManager ItemStoreManager { get; }

        IServiceManager ServiceManager { get; }

        IGptManufacturerApi GptManufacturerApi { get; }

        string UnitId { get; }

        string SoftwareEdition { get; }

        GptSsuConfiguration GetGptSsuConfiguration();

        /// <summary>
        /// May return null when no printer driver is available.
        /// </summary>
        ITicketDispenser CreateTicketDispenser();

        void ChangeMode(ModeSetting mode);

        /// <summary>
        /// Leaves the current mode for the one the cabinet's inputs require.
        /// </summary>
        void RevertMode();

        /// <summary>
        /// Shows the shell's window again after Hide.
        /// </summary>
        void Show();

        void Hide();

        /// <summary>
        /// Settings for the game on the given connection, as a query-string fragment.
        /// </summary>
        string GetAppSettings(int clientNo);

        bool Launch(string appId);

        void NewPlay(string sessionId, int pId, int spend);

        void EndPlay(string sessionId, int pId, int award);

        void Spend(string sessionId, int pId, int amount);

        void Award(string sessionId, int pId, int amount);

        bool Inactive(string appId);

        void Active(string appId);

        bool IsShowMode();
    }
}
