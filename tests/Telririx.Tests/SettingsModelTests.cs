/*
 * Tests a settings model that reads a Settings XML element and writes it back. Each test builds
 * its model through Load, which parses the text and hands the root node to LoadXmlNode. The tests
 * check four things: a write and reload keeps the change time, order, types, values and option
 * titles; a header-only write reloads with no settings; a malformed setting throws and empties the
 * model; and a cabinets element replaces a setting's options.
 */
using System;
using System.Linq;
using System.Xml;
using Telririx.Models;
using Xunit;

namespace Telririx.Tests
{
    public class SettingsModelTests
    {
        /// <summary>
        /// One plain setting with a Section, an Int32 setting with two options where only the first
        /// has a title, and a Boolean; the typed values reload as int and bool.
        /// </summary>
        private const string Bundled =
            "<Settings WhenChanged=\"2024-01-02 03:04:05\">" +
            "<Setting Name=\"Cabinet\" Title=\"Cabinet\" Section=\"Cabinet\"><Value>Efco</Value></Setting>" +
            "<Setting Name=\"Hopper100MaxLevel\" Type=\"System.Int32\" Title=\"Hopper max\"><Value>200</Value>" +
            "<Options><Option Name=\"100\" Title=\"100 coins\"><Value>100</Value></Option>" +
            "<Option Name=\"200\"><Value>200</Value></Option></Options></Setting>" +
            "<Setting Name=\"Demo\" Type=\"System.Boolean\"><Value>True</Value></Setting>" +
            "</Settings>";

        private static UnitSettingsModel Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            UnitSettingsModel model = new UnitSettingsModel();
            model.LoadXmlNode(doc.SelectSingleNode("/Settings"));
            return model;
        }

        [Fact]
        public void SavedSettingsLoadBackWithTheirTypesValuesAndOptions()
        {
            UnitSettingsModel saved = Load(Bundled);
            // Passing true writes every setting along with the header.
            UnitSettingsModel loaded = Load(saved.AsXmlDocument(true).OuterXml);

            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), loaded.WhenChanged);
            Assert.Equal(new[] { "Cabinet", "Hopper100MaxLevel", "Demo" }, loaded.Items.Select(i => i.Name));
            UnitSettingModel hopper = loaded.Items[1];
            Assert.Equal(typeof(int), hopper.Type);
            Assert.Equal(200, hopper.Value);
            Assert.Equal(new object[] { 100, 200 }, hopper.Options.Select(o => o.Value));
            Assert.Equal("100 coins", hopper.Options[0].Title);
            Assert.Equal(true, loaded.Items[2].Value);
            // Section is not written, so a saved file alone loses it.
            Assert.Null(loaded.Items[0].Section);
        }

        [Fact]
        public void AHeaderOnlyDocumentHasNoSettings()
        {
            // Passing false writes only the header, so the reloaded model keeps WhenChanged but
            // has no items.
            UnitSettingsModel loaded = Load(Load(Bundled).AsXmlDocument(false).OuterXml);
            Assert.Empty(loaded.Items);
            Assert.NotNull(loaded.WhenChanged);
        }

        [Theory]
        [InlineData("<Settings><Setting Type=\"System.String\"><Value>x</Value></Setting></Settings>")]
        [InlineData("<Settings><Setting Name=\"A\" Type=\"System.Int32\"><Value>x</Value></Setting></Settings>")]
        [InlineData("<Settings><Setting Name=\"A\" Type=\"System.Double\"><Value>1</Value></Setting></Settings>")]
        public void ABadSettingFailsTheLoadAndLeavesNoSettings(string xml)
        {
            // The cases are a setting without a Name, an Int32 value that cannot parse, and a
            // Double type; loading Bundled first shows that a failed load clears earlier settings.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            UnitSettingsModel model = Load(Bundled);
            Assert.ThrowsAny<Exception>(() => model.LoadXmlNode(doc.DocumentElement));
            Assert.Empty(model.Items);
        }

        [Fact]
        public void CabinetsReplaceTheCabinetSettingsOptions()
        {
            UnitSettingsModel model = Load(Bundled);
            XmlDocument cabinets = new XmlDocument();
            cabinets.LoadXml("<cabinets><cabinet name=\"Efco\" title=\"Efco cabinet\"/><cabinet name=\"Quixant\"/></cabinets>");

            // Each cabinet's name becomes an option value and its title the option title.
            model.MergeCabinets(model.Items[0], cabinets.DocumentElement);

            Assert.Equal(new object[] { "Efco", "Quixant" }, model.Items[0].Options.Select(o => o.Value));
            Assert.Equal("Efco cabinet", model.Items[0].Options[0].Title);
        }
    }
}
