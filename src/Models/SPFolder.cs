using System;
using System.Xml.Serialization;

namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// This class holds information about an individual Sharepoint Folder object.  It holds a reference to its parent
    /// folder and a reference to its associated SPListItem object
    /// </summary>
    public class SPFolder
    {
        #region Properties

        /// <summary>
        /// SharePoint DisplayName of the SPFolder object.
        /// </summary>
        public string Name { get; set; }

        public string ServerRelativeUrl { get; set; }

        public int ItemCount { get; set; }

        public DateTime TimeCreated { get; set; }

        public DateTime TimeLastModified { get; set; }

        public SPFolder ParentFolder { get; set; }

        public bool IsRootFolder
        {
            get
            {
                // Throws if ServerRelativeUrl is null; true only for exactly "/".
                return ServerRelativeUrl.Equals("/");
            }
        }

        public SPListItem ListItem { get; set; }

        #endregion
    }
}
