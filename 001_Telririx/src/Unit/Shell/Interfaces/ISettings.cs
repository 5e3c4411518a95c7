using System;

namespace Telririx.Unit.Shell.Interfaces
{
    using System.Xml;
    using System.Collections.Generic;
    using Telririx.Models;

    public interface ISettings
    {
        event EventHandler SettingsChanged;

        /// <param name="section">section name</param>
        List<UnitSettingModel> GetItems(string section);

        /// <summary>
        /// Return a clone of the specified item (no mode settings)
        /// </summary>
        UnitSettingModel CloneItem(string name);

        void ApplyChanges();

        void DiscardChanges();

        void SaveChanges();

        void Save();

        DateTime? WhenChanged { get; }

        void Load();

        void Remove(string name);

        void LoadXmlNode(XmlNode xmlNode);

        /// <summary>
        /// Gets the specified settings.
        /// Environment variabes are expanded.
        /// </summary>
        /// <returns>The get.</returns>
        /// <param name="name">Name.</param>
        /// <param name="def">Def.</param>
        string Get(string name, string def);

        /// <summary>
        /// Gets the specified settings.
        /// Environment variabes are expanded.
        /// </summary>
        /// <returns>The get.</returns>
        /// <param name="name">Name.</param>
        /// <param name="def">Def.</param>
        int Get(string name, int def);

        void Set(string name, string value);

        void Set(string name, object val);

        XmlDocument AsXmlDocument(bool includeBody);
    }
}
