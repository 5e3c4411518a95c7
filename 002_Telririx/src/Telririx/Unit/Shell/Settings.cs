/*
 * Holds named setting items in the inherited Items list, reads them from the /Settings node of an
 * XML file and writes them back. Editing can go through copies: GetItems hands out deep copies in
 * one shared subset list, and callers edit those copies. ApplyChanges then writes changed values
 * back into Items, stamps WhenChanged and raises SettingsChanged, while DiscardChanges drops the
 * copies. Set and Remove change Items directly and mark the object dirty. SaveChanges writes the
 * file only while dirty, and SaveToFile clears that flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Telririx.Models;
using Telririx.Unit.Shell.Interfaces;
namespace Telririx.Unit.Shell
{
	public class Settings : UnitSettingsModel, ISettings
	{
        public event EventHandler SettingsChanged;
        /// <summary>
        /// Becomes true after any load that finds its file and after every save; nothing here sets
        /// it back to false.
        /// </summary>
        public bool SendData { get; set; }
        string _FileName;
        /// <summary>
        /// Set by Set, Remove and ApplyChanges, and cleared only by SaveToFile, so it stays set
        /// across ApplyChanges calls until a save.
        /// </summary>
        bool _Changed;
        /// <summary>
        /// Copies handed out by GetItems and later read by ApplyChanges; the same list instance is
        /// reused between calls.
        /// </summary>
        List<UnitSettingModel> _ItemsSubset;
        public Settings(string fileName)
        {            
            this._FileName=fileName;
        }
        /// <summary>
        /// A null section returns copies of every item. Value and option Data are assigned, not
        /// cloned, so reference-typed values stay shared with Items.
        /// </summary>
        public List<UnitSettingModel> GetItems(string section)
        {
            // Clearing the existing list also empties any list an earlier caller still holds, so
            // only the latest GetItems result is applied.
            if (_ItemsSubset != null)
                _ItemsSubset.Clear();
            else
                _ItemsSubset = new List<UnitSettingModel>();
            foreach (UnitSettingModel item in Items)
            {
                if (section == null || item.Section == section)
                {
                    UnitSettingModel m = new UnitSettingModel();
                    m.Name = item.Name;
                    m.Type = item.Type;
                    m.Value = item.Value;
                    m.Title = item.Title;
                    m.Format = item.Format;
                    m.Section = item.Section;
                    if (item.Options != null)
                    {
                        List<UnitSettingOptionModel> options = new List<UnitSettingOptionModel>();
                        foreach (UnitSettingOptionModel opt in item.Options)
                        {
                            UnitSettingOptionModel o = new UnitSettingOptionModel(item.Type);
                            o.Name = opt.Name;
                            o.Title = opt.Title;
                            o.Value = opt.Value;
                            o.Data = opt.Data;
                            options.Add(o);
                        }
                        m.Options = options;
                    }
                    _ItemsSubset.Add(m);
                }
            }
            return _ItemsSubset;
        }
        /// <summary>
        /// Returns a copy of the first item with this name, or null if there is none; the copy is
        /// not tracked in the subset, so ApplyChanges ignores edits to it.
        /// </summary>
        public UnitSettingModel CloneItem(string name)
        {
            foreach (UnitSettingModel item in Items)
            {
                if (item.Name == name)
                {
                    UnitSettingModel m = new UnitSettingModel();
                    m.Name = item.Name;
                    m.Type = item.Type;
                    m.Value = item.Value;
                    m.Title = item.Title;
                    m.Format = item.Format;
                    m.Section = item.Section;
                    if (item.Options != null)
                    {
                        List<UnitSettingOptionModel> options = new List<UnitSettingOptionModel>();
                        foreach (UnitSettingOptionModel opt in item.Options)
                        {
                            UnitSettingOptionModel o = new UnitSettingOptionModel(item.Type);
                            o.Name = opt.Name;
                            o.Title = opt.Title;
                            o.Value = opt.Value;
                            o.Data = opt.Data;
                            options.Add(o);
                        }
                        m.Options = options;
                    }
                    return m;
                }
            }
            return null;
        }
        public void ApplyChanges()
        {
            // apply changes first
            if (_ItemsSubset != null)
            {
                foreach (UnitSettingModel newSetting in _ItemsSubset)
                {
                    // Copies are matched back by Name; a copy whose item has since been removed is
                    // skipped.
                    UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == newSetting.Name; });
                    if (setting != null)
                    {
                        if (setting.Value != newSetting.Value)
                        {
                            setting.Value = newSetting.Value;
                            _Changed = true;
                        }
                    }
                }
            }
            // This also fires for earlier Set or Remove calls, and again on every later
            // ApplyChanges until a save clears the flag.
            if (_Changed)
            {
                this.WhenChanged = DateTime.UtcNow;
                if (this.SettingsChanged != null)
                    this.SettingsChanged(this,EventArgs.Empty);
            }
        }
        /// <summary>
        /// Only forgets the copies; Items and the dirty flag stay as they are.
        /// </summary>
        public void DiscardChanges()
        {
            if (_ItemsSubset != null)
            {
                _ItemsSubset.Clear();
                _ItemsSubset = null;
            }
        }
        #region --- public methods ---
        /// <summary>
        /// Finds the option whose Value equals the setting's current value, e.g. value "2" with
        /// options "1" and "2" returns the second; returns null for an unknown name or an item
        /// without options.
        /// </summary>
        public UnitSettingOptionModel GetCurrentUnitSettingOptionModel(string name)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting == null || setting.Options == null)
                return null;
            return setting.Options.Find(delegate(UnitSettingOptionModel o) { return o.Value.Equals(setting.Value); });
        }
        public object Get(string name)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting == null)
                return null;
            return setting.Value;
        }
        /// <summary>
        /// The default is used only when no item has this name; an existing value is cast to
        /// string, and that cast throws if the value is another type.
        /// </summary>
        public string Get(string name, string def)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting == null)
                return def;
            return (string)setting.Value;
        }
        public UnitSettingModel GetUnitSettingModel(string name)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting == null)
                return null;
            return setting;
        }
        /// <summary>
        /// An int value is returned as it is; otherwise the value is parsed as a string, so "42"
        /// gives 42, while "abc" or null gives 0 rather than def.
        /// </summary>
        public int Get(string name, int def)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting == null)
                return def;
            if (setting.Value is int)
                return (int)setting.Value;
            int result = 0;
            int.TryParse((string)setting.Value, out result);
            return result;
        }
        /// <summary>
        /// Unknown names are ignored; Set never adds a new item.
        /// </summary>
        public void Set(string name, object val)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting != null)
            {
                setting.Value = val;
                this._Changed = true;
            }
        }
        public void Set(string name, string val)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting != null)
            {
                setting.Value = val;
                this._Changed = true;
            }
        }
        /// <summary>
        /// Removes only the first item with this name.
        /// </summary>
        public void Remove(string name)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == name; });
            if (setting != null)
            {
                Items.Remove(setting);
                this._Changed = true;
            }
        }
        /// <summary>
        /// If the file is missing, the current items and SendData are left unchanged.
        /// </summary>
        public void Load()
        {
            if (File.Exists(this._FileName))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(this._FileName);
                // Returns null when the root element is not Settings; that null is passed on to
                // LoadXmlNode as it is.
                XmlNode x = doc.SelectSingleNode("/Settings");
                LoadXmlNode(x);
                this.SendData = true;
            }
        }
        /// <summary>
        /// Reads another file without changing _FileName, so Save still writes to the constructor's
        /// path.
        /// </summary>
        public void LoadFrom(string fname)
        {
            if (File.Exists(fname))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fname);
                XmlNode x = doc.SelectSingleNode("/Settings");
                LoadXmlNode(x);
                this.SendData = true;
            }
        }
        public void Save()
        {
            this.SaveToFile(this._FileName);
        }
        /// <summary>
        /// The dirty flag is cleared even when the file written is not the one the settings were
        /// loaded from.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            XmlDocument doc = this.AsXmlDocument(true);
            doc.Save(fileName);
            SendData = true;
            _Changed = false;
        }
        public void SaveChanges()
        {
            if (_Changed)
            {
                // ok, save the new settings
                this.Save();
            }
        }
        /// <summary>
        /// Nothing is read unless an item named "Cabinet" already exists; its /cabinets root node
        /// is then handed to the inherited MergeCabinets, and the dirty flag is not set here.
        /// </summary>
        public void MergeCabinetsFrom(string fname)
        {
            UnitSettingModel setting = Items.Find(delegate(UnitSettingModel o) { return o.Name == "Cabinet"; });
            if (setting == null)
                return;
            if (File.Exists(fname))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(fname);
                XmlNode c = doc.SelectSingleNode("/cabinets");
                this.MergeCabinets(setting, c);
            }
        }        
        #endregion        
    }
}
