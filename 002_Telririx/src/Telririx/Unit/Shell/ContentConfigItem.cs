/*
 * Holds one content configuration entry read from an XML element. The app id is fixed at
 * construction, while id, model, comments and caption are replaced on every LoadFromXmlNode call.
 * Loading is all or nothing, so a parse error leaves those fields cleared rather than half filled.
 */
using System;
using System.Xml;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public class ContentConfigItem : IContentConfigItem
    {
        #region Fields
        private string appId;
        private int id;
        private string model;
        private string comments;
        private string caption;
        #endregion

        #region Constructors
        public ContentConfigItem(string appId)
        {
            this.appId = appId;
        }
        #endregion

        #region Properties
        public string AppId
        {
            get { return appId; }
        }
        public int Id
        {
            get { return id; }
        }
        public string Model
        {
            get { return model; }
        }
        public string Comments
        {
            get { return comments; }
        }
        public string Caption
        {
            get { return caption; }
        }
        #endregion

        #region Methods
        #region Private
        /// <summary>
        /// Resets every loaded field except appId, which comes from the constructor rather than
        /// from the XML.
        /// </summary>
        private void Clear()
        {
            this.id = 0;
            this.model = null;
            this.comments = null;
            this.caption = null;
        }
        #endregion

        #region Public
        /// <summary>
        /// Reads the id attribute and the model, comments and caption child elements, trimming
        /// their text, and leaves absent parts at 0 or null. For &lt;item id="7"&gt;&lt;model&gt; A
        /// &lt;/model&gt;&lt;/item&gt; the result is id 7, model "A", and null comments and
        /// caption. With id="x", Int32.Parse throws and the catch clears everything. A null node
        /// leaves the item cleared.
        /// </summary>
        public void LoadFromXmlNode(XmlNode configNode)
        {
            Clear();
            try
            {
                if (configNode != null)
                {
                    if (configNode.Attributes["id"] != null)
                    {
                        id = Int32.Parse(configNode.Attributes["id"].Value);
                    }
                    if (configNode.SelectSingleNode("model") != null)
                    {
                        model = configNode.SelectSingleNode("model").InnerText.Trim();
                    }
                    if (configNode.SelectSingleNode("comments") != null)
                    {
                        comments = configNode.SelectSingleNode("comments").InnerText.Trim();
                    }
                    if (configNode.SelectSingleNode("caption") != null)
                    {
                        caption = configNode.SelectSingleNode("caption").InnerText.Trim();
                    }
                }
            }
            catch
            {
                Clear();
            }
        }
        /// <summary>
        /// Returns Comments, which is null when no comments element was loaded.
        /// </summary>
        public override string ToString()
        {
            return Comments;
        }
        #endregion
        #endregion
    }
}
