/*
 * Holds unit settings inherited from UnitSettingsModel and reads and writes them as an XML file
 * whose root element is Settings. Editing goes through a detached working list: GetItems or
 * AddItem fill it, ApplyChanges copies differing values back into Items by name and raises
 * SettingsChanged, and DiscardChanges drops it. Set edits Items directly and marks the settings
 * dirty, and Save or SaveChanges writes them to the constructor's file and clears that flag.
 * MergeCabinetsFrom folds a cabinets XML file into the setting named Cabinet.
 */
namespace Telririx.Unit.Setup.KioskOld
{
    using Helpers;
    using Models;
    using Shell.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml;

    public class Settings : UnitSettingsModel, ISettings
    {
        /// <summary>
        /// Load and Save use this path; LoadFrom reads another file without changing it.
        /// </summary>
        string _FileName;
        /// <summary>
        /// Set and ApplyChanges set this dirty flag, and only Save clears it.
        /// </summary>
        bool _Changed;
        /// <summary>
        /// GetItems, AddItem, ApplyChanges and DiscardChanges share this working list; it stays
        /// null until GetItems or AddItem runs.
        /// </summary>
        List<UnitSettingModel> _ItemsSubset;

        public event EventHandler SettingsChanged;

        public Settings(string fileName)
        {
            this._FileName = fileName;
        }

        public List<UnitSettingModel> GetItems(string section)
        {
            // The same list instance is reused, so a list returned by an earlier call is emptied
            // and refilled here; a null section copies every item.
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
                    // The fields and options are copied into new objects, so edits to the returned
                    // list reach Items only through ApplyChanges.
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
        /// Returns a copy of the first item with a matching name, or null; unlike GetItems it
        /// leaves the working list alone.
        /// </summary>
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
        
        /// <summary>
        /// ApplyChanges uses an added item only when Items already holds a setting with the same
        /// name; other names are ignored.
        /// </summary>
        public void AddItem(UnitSettingModel unitSettingModel)
        {
            if (_ItemsSubset == null)
                _ItemsSubset = new List<UnitSettingModel>();
            _ItemsSubset.Add(unitSettingModel);
        }

        public void ApplyChanges()
        {
            if (_ItemsSubset != null)
            {
                foreach (var newSetting in _ItemsSubset)
                {
                    var existingSetting = Items.Find(o => o.Name == newSetting.Name);
                    if (existingSetting != null
                        &&
                        existingSetting.Value != newSetting.Value)
                    {
                        existingSetting.Value = newSetting.Value;
                        _Changed = true;
                    }
                }
            }
            // The flag may still be true from earlier Set calls that were never saved, so the
            // event can fire even when this call copied nothing.
            if (_Changed)
            {
                // Stored in UTC and exposed through ISettings.WhenChanged.
                WhenChanged = DateTime.UtcNow;
                if (SettingsChanged != null)
                {
                    SettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        public void DiscardChanges()
        {
            if (_ItemsSubset == null)
                return;
            // Clearing before dropping the reference also empties any list that a caller got from
            // GetItems.
            _ItemsSubset.Clear();
            _ItemsSubset = null;
        }

        public void SaveChanges()
        {
            if (_Changed == true)
                Save();
        }

        public void Save()
        {
            // The dirty flag is reset only after the write returns, so if Save throws, the
            // settings stay marked as changed.
            AsXmlDocument(true).Save(_FileName);
            _Changed = false;
        }

        public string Get(string name, string def)
        {
            var i = Items.Find(o => o.Name == name);
            // The default is returned only for a missing name; a setting whose value is null
            // returns null, and a non-string value makes the cast throw.
            if (i == null)
                return def;
            return (string)i.Value;
        }

        public void Set(string name, string value)
        {
            var i = Items.Find(o => o.Name == name);
            // An unknown name is ignored and does not mark the settings as changed.
            if (i != null)
            {
                i.Value = value;
                _Changed = true;
            }
        }

        public void Load()
        {
            // A missing file leaves Items as they are; a file without a Settings root passes null
            // to LoadXmlNode.
            if (File.Exists(_FileName))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(_FileName);
                XmlNode xml = xd.SelectSingleNode("/Settings");
                LoadXmlNode(xml);
            }
        }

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

        public void MergeCabinetsFrom(string fname)
        {
            UnitSettingModel cabinets = Items.Find(o => o.Name == "Cabinet");
            // With no Cabinet setting the file is never read.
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
