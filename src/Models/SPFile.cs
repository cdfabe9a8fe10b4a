using System;

namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// This class holds information about an individual Sharepoint File object.  It holds a reference to its
    /// associated SPListItem object and to the users who created and last modified it
    /// </summary>
    public class SPFile
    {
        #region Properties

        public string Name { get; set; }

        public string Title { get; set; }

        public string ServerRelativeUrl { get; set; }

        public bool Exists { get; set; }

        public long Length { get; set; }

        public int Level { get; set; }

        public DateTime TimeCreated { get; set; }

        public DateTime TimeLastModified { get; set; }

        public SPUser Author { get; set; }

        public SPUser ModifiedBy { get; set; }

        public SPListItem ListItem { get; set; }

        #endregion
    }
}
