/*
 * Converts a Content's category, change time and per-item active config ids to and from an XML
 * document shaped as a content element with category and whenChanged attributes, holding an items
 * element of item elements with id and activeConfigItemId. AsXmlDocument builds the document from
 * a Content, and ApplyToContent reads such a string back and applies it to an existing Content,
 * skipping items it cannot match.
 */
using System;
using System.Xml;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class ContentSettings 
    {
        #region Private members    
        private readonly Core core;
        #endregion

        #region Constructors
        /// <summary>
        /// The Core is used only to report exceptions that ApplyToContent catches.
        /// </summary>
        public ContentSettings(Core core) {
            this.core = core;
        }
        #endregion

        #region Operations
        public void ApplyToContent(Content content, string contentSettingsXmlString)
        {
            try {
                var contentSettingsXmlDocument = new XmlDocument();
                contentSettingsXmlDocument.LoadXml(contentSettingsXmlString);

                var contentSettingsElement = contentSettingsXmlDocument.SelectSingleNode("content");
                // A missing content root or category attribute makes this throw
                // NullReferenceException, which the catch hands to core.
                var categoryAttributeValue = contentSettingsElement.SelectSingleNode("@category").Value;

                // A Content with null Category accepts settings of any category; otherwise the
                // category must match exactly or nothing is changed.
                if((content.Category != null) && (content.Category != categoryAttributeValue))
                    return;

                // A missing whenChanged attribute leaves the content without a change time.
                var whenChangedNode = contentSettingsElement.SelectSingleNode("@whenChanged");
                // Parsed with DateTime.Parse under the current culture. It is applied before the
                // items, so a later failure leaves this change in place.
                content.WhenChanged = whenChangedNode != null ? DateTime.Parse(whenChangedNode.Value) : (DateTime?)null;

                var contentSettingsItems = contentSettingsElement.SelectSingleNode("items");
                if(contentSettingsItems != null) {
                    foreach(XmlNode contentSettingsItem in contentSettingsItems) {
                        var itemId = contentSettingsItem.SelectSingleNode("@id").Value;
                        var itemActiveConfigIdValue = contentSettingsItem.SelectSingleNode("@activeConfigItemId").Value;
                        if(string.IsNullOrEmpty(itemActiveConfigIdValue))
                            continue;
                        // Non-numeric text throws FormatException; items already processed keep
                        // their new config, and the remaining items are not applied.
                        var itemActiveConfigId = int.Parse(itemActiveConfigIdValue);

                        // Ids with no matching item in the content are ignored.
                        var item = content.Find(itemId);
                        if(item != null) {
                            item.SetActiveConfig(itemActiveConfigId);
                        }
                    }
                }
            } catch(Exception exception) {
                // Exceptions are reported through core and not rethrown, so callers cannot tell
                // from the return that applying failed.
                core.CreateContentException("ApplyToContent", exception);
            }            
        }

        public XmlDocument AsXmlDocument(Content content)
        {
            var xmlDocument = new XmlDocument();

            var contentSettingsNode = xmlDocument.CreateElement("content");
            xmlDocument.AppendChild(contentSettingsNode);

            var contentSettingsNodeCategoryAttribute = xmlDocument.CreateAttribute("category");
            contentSettingsNodeCategoryAttribute.InnerText = content.Category;
            contentSettingsNode.Attributes.Append(contentSettingsNodeCategoryAttribute);

            // whenChanged is written only when set; ApplyToContent treats it as optional.
            if(content.WhenChanged != null) {
                contentSettingsNodeCategoryAttribute = xmlDocument.CreateAttribute("whenChanged");
                // Written with a fixed pattern and the current culture's AM/PM designator;
                // ApplyToContent reads it back with DateTime.Parse.
                contentSettingsNodeCategoryAttribute.InnerText = content.WhenChanged.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss.fff tt");
                contentSettingsNode.Attributes.Append(contentSettingsNodeCategoryAttribute);
            }

            var contentSettingsItemsNode = xmlDocument.CreateElement("items");
            contentSettingsNode.AppendChild(contentSettingsItemsNode);

            // Items are written in ContentItems order, one element each, so duplicate ids produce
            // duplicate elements.
            foreach(ContentItem contentItem in content.ContentItems) {
                var contentSettingsItemNode = xmlDocument.CreateElement("item");
                contentSettingsItemsNode.AppendChild(contentSettingsItemNode);
                
                var itemIdAttribute = xmlDocument.CreateAttribute("id");
                itemIdAttribute.InnerText = contentItem.Id;
                contentSettingsItemNode.Attributes.Append(itemIdAttribute);

                var itemActiveConfigIdAttribute = xmlDocument.CreateAttribute("activeConfigItemId");
                // With no active config, InnerText receives null and the attribute is written
                // empty; reading that back skips the item.
                itemActiveConfigIdAttribute.InnerText = contentItem.ActiveConfigItem?.Id.ToString();
                contentSettingsItemNode.Attributes.Append(itemActiveConfigIdAttribute);
            }

            return xmlDocument;
        }
        #endregion
    }
}
