namespace Telririx.Unit.Shell.Interfaces
{
    using System.Xml;

    /// <summary>
    /// Loads and serializes the game menu and tracks the current menu.
    /// </summary>
    public interface IMenuManager
    {
        /// <summary>
        /// Must run before CurrentMenu or MenuRoot are read.
        /// </summary>
        void Init();

        /// <returns>The as XML document.</returns>
        /// <param name="menu">Menu.</param>
        XmlDocument AsXmlDocument(Menu menu);

        /// <returns>The as string.</returns>
        /// <param name="menu">Menu.</param>
        string AsString(Menu menu);

        /// <summary>
        /// Root folder for game menu
        /// </summary>
        string MenuRoot { get; }

        /// <summary>
        /// Current menu
        /// </summary>
        Menu CurrentMenu { get; }

        /// <summary>
        /// Returns a copy to edit; pass it to UpdateConfiguredMenu to commit the changes.
        /// </summary>
        Menu CloneCurrentMenu();

        /// <summary>
        /// Replaces the configured menu with an edited copy.
        /// </summary>
        void UpdateConfiguredMenu(Menu menu);

        /// <summary>
        /// Resource folder for the current menu, as opposed to MenuRoot.
        /// </summary>
        string CurrentResourceRoot { get; }
    }
}
