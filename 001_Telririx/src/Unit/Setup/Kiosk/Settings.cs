namespace Telririx.Unit.Setup.Kiosk
{
    using Models;
    using Shell.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Settings store backed by one XML file; edits go to an in-memory list of items and reach disk
    /// only through Save or SaveChanges.
    /// </summary>
    public class Settings : UnitSettingsModel, ISettings
    {
        string _FileName;
        bool _Changed;
        List<UnitSettingModel> _ItemsSubset;

        public event EventHandler SettingsChanged;

        #region Constructor

        public Settings(string fileName)
        {
            this._FileName = fileName;
        }
        #endregion

        #region Subset functions

        /// <summary>
        /// Get a list of settings, filtering by section if specified
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public List<UnitSettingModel> GetItems(string section)
        {
            // The same list object is reused and cleared on each call, so a list returned earlier
            // is emptied by the next call and any edits made to it are lost before ApplyChanges.
            if (_ItemsSubset != null)
                _ItemsSubset.Clear();
            else
                _ItemsSubset = new List<UnitSettingModel>();
            foreach (var u in Items)
            {
                if (section == null
                    ||
                    u.Section == section)
                {
                    // Fields are copied one by one, so changing a copy does not touch the stored
                    // item; the Value object itself is shared, not duplicated.
                    var unitSettingModel = new UnitSettingModel
                    {
                        Name = u.Name,
                        Type = u.Type,
                        Value = u.Value,
                        Title = u.Title,
                        Format = u.Format,
                        Section = u.Section
                    };
                    if (u.Options != null)
                    {
                        var options = new List<UnitSettingOptionModel>();
                        foreach (var uso in u.Options)
                        {
                            var opt = new UnitSettingOptionModel(u.Type);
                            opt.Name = uso.Name;
                            opt.Title = uso.Title;
                            opt.Value = uso.Value;
                            opt.Data = uso.Data;
                            options.Add(opt);
                        }
                        unitSettingModel.Options = options;
                    }
                    _ItemsSubset.Add(unitSettingModel);
                }
            }
            return _ItemsSubset;
        }

        /// <summary>
        /// Get a single item detached from the original
        /// </summary>
        /// <param name="name">The name of the item to clone</param>
        /// <returns>A new unit setting</returns>
        public UnitSettingModel CloneItem(string name)
        {
            foreach (var u in Items)
            {
                if (u.Name == name)
                {
                    var newItem = new UnitSettingModel
                    {
                        Name = u.Name,
                        Type = u.Type,
                        Value = u.Value,
                        Title = u.Title,
                        Format = u.Format,
                        Section = u.Section
                    };
                    if (u.Options != null)
                    {
                        var options = new List<UnitSettingOptionModel>();
                        foreach (var uso in u.Options)
                        {
                            var opt = new UnitSettingOptionModel(u.Type);
                            opt.Name = uso.Name;
                            opt.Title = uso.Title;
                            opt.Value = uso.Value;
                            opt.Data = uso.Data;
                            options.Add(opt);
                        }
                        newItem.Options = options;
                    }
                    return newItem;
                }
            }
            return null;
        }

        // When used with GetItems, allows for a subset of settings to be configured
        public void AddItem(UnitSettingModel unitSettingModel)
        {
            if (_ItemsSubset == null)
                _ItemsSubset = new List<UnitSettingModel>();
            _ItemsSubset.Add(unitSettingModel);
        }

        // When used with GetItems allows changes to be applied
        public void ApplyChanges()
        {
            if (_ItemsSubset != null)
            {
                foreach (var newSetting in _ItemsSubset)
                {
                    var existingSetting = Items.Find(o => o.Name == newSetting.Name);
                    // Value is compared with != on its declared type, so if it is object, two
                    // equal strings held as different instances count as a change and set the
                    // flag.
                    if (existingSetting != null
                        &&
                        existingSetting.Value != newSetting.Value)
                    {
                        existingSetting.Value = newSetting.Value;
                        _Changed = true;
                    }
                }
            }
            if (_Changed)
            {
                // The timestamp is in UTC and is updated on every call while unsaved changes
                // remain.
                WhenChanged = DateTime.UtcNow;
                if (SettingsChanged != null)
                {
                    SettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Drops the working subset, so a later ApplyChanges only raises the event for earlier
        /// unsaved changes.
        /// </summary>
        public void DiscardChanges()
        {
            if (_ItemsSubset == null)
                return;
            _ItemsSubset.Clear();
            _ItemsSubset = null;
        }

        #endregion
        
        /// <summary>
        /// Gets the option matching the current setting value
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <returns>The matching option or null if not found</returns>
        public UnitSettingOptionModel GetCurrentUnitSettingOptionModel(string name)
        {
            var setting = Items.Find(o => o.Name == name);
            if (setting == null || setting.Options == null)
                return null;
            // Equals is called on the option value, so a setting value of the same text but a
            // different type, such as the int 3 against the string "3", does not match.
            return setting.Options.Find(o => o.Value != null && o.Value.Equals(setting.Value));
        }
        
        /// <summary>
        /// Gets a setting value as an object
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <returns>The setting value or null if not found</returns>
        public object Get(string name)
        {
            var i = Items.Find(o => o.Name == name);
            if (i == null)
                return null;
            return i.Value;
        }

        /// <summary>
        /// Gets a setting value
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <param name="def">A default if the setting not found</param>
        /// <returns>The setting value or default</returns>
        public string Get(string name, string def)
        {
            var i = Items.Find(o => o.Name == name);
            if (i == null)
                return def;
            // Returns def only when the name is missing; a found item with a null value gives
            // null, and a non-string value throws on the cast.
            return (string)i.Value;
        }

        /// <summary>
        /// Gets a setting value
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <param name="def">A default if the setting not found</param>
        /// <returns>The setting value or default</returns>
        public int Get(string name, int def)
        {
            var i = Items.Find(o => o.Name == name);
            if (i == null)
                return def;
            var v = i.Value;
            // A boxed int is returned as is; otherwise the value must be a string or null, since
            // any other type throws on the cast.
            if (v is int)
            {
                return (int)v;
            }
            // Text that does not parse, and a null value, give 0, not def; for example "12a"
            // returns 0.
            int n = 0;
            Int32.TryParse((string)i.Value, out n);
            return n;
        }

        /// <summary>
        /// Sets a setting value
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <param name="val">Value of the unit setting</param>
        public void Set(string name, object val)
        {
            // Names that are not present are ignored rather than added, and the flag is set even
            // when the value is unchanged.
            var i = Items.Find(o => o.Name == name);
            if (i != null)
            {
                i.Value = val;
                _Changed = true;
            }
        }

        /// <summary>
        /// Sets a setting value
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        /// <param name="val">Value of the unit setting</param>
        public void Set(string name, string val)
        {
            var i = Items.Find(o => o.Name == name);
            if (i != null)
            {
                i.Value = val;
                _Changed = true;
            }
        }

        /// <summary>
        /// Removes a unit setting from the model
        /// </summary>
        /// <param name="name">The name of the unit setting</param>
        public void Remove(string name)
        {
            // Only the first item with this name is removed.
            var i = Items.Find(o => o.Name == name);
            if (i != null)
            {
                Items.Remove(i);
                _Changed = true;
            }
        }

        /// <summary>
        /// A missing file leaves the current items as they are; a file with no Settings root passes
        /// null on to LoadXmlNode.
        /// </summary>
        public void Load()
        {
            if (File.Exists(_FileName))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(_FileName);
                XmlNode xml = xd.SelectSingleNode("/Settings");
                LoadXmlNode(xml);
            }
        }

        /// <summary>
        /// Same as Load but from another path; _FileName is unchanged, so Save still writes to the
        /// original file.
        /// </summary>
        public void LoadFrom(string fname)
        {
            if (File.Exists(fname))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(fname);
                XmlNode xml = xd.SelectSingleNode("/Settings");
                LoadXmlNode(xml);
            }
        }

        /// <summary>
        /// Always writes the whole document and then clears the changed flag; if the write throws,
        /// the flag stays set.
        /// </summary>
        public void Save()
        {
            AsXmlDocument(true).Save(_FileName);
            _Changed = false;
        }

        public void SaveChanges()
        {
            if (_Changed == true)
                Save();
        }

        /// <summary>
        /// Does nothing unless a Cabinet item already exists; the merge file must have a cabinets
        /// root, otherwise a null node is passed to MergeCabinets.
        /// </summary>
        public void MergeCabinetsFrom(string fname)
        {
            // The merge is not flagged as a change here, so SaveChanges writes it only if
            // MergeCabinets or some other edit sets the flag.
            UnitSettingModel cabinets = Items.Find(o => o.Name == "Cabinet");
            if (cabinets == null)
                return;
            if (File.Exists(fname))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(fname);
                XmlNode node = xd.SelectSingleNode("/cabinets");
                MergeCabinets(cabinets, node);
            }
        }

        DateTime? ISettings.WhenChanged
        {
            get { return WhenChanged; }
        }

        void ISettings.LoadXmlNode(XmlNode xmlNode)
        {
            LoadXmlNode(xmlNode);
        }

        XmlDocument ISettings.AsXmlDocument(bool includeBody)
        {
            return AsXmlDocument(includeBody);
        }
    }
}
