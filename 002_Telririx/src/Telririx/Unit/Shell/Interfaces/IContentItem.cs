namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One game of the catalogue: where it is installed, how the data port knows it, and its
    /// launch and kill, and the configuration it runs with.
    /// </summary>
    public interface IContentItem
    {
        bool Enabled { get; set; }

        int GamePosition { get; set; }

        string BactaGameId { get; set; }

        string RootName { get; set; }

        IContentConfigItem ActiveConfigItem { get; }

        void SetActiveConfig(int configId);

        bool Launch();

        void Kill();
    }
}
