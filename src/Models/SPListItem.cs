using System;
using EPiServer.Core;

namespace EPiServer.ConnectForSharePoint.Models
{
    public class SPListItem
    {
        #region Fields

        /// <summary>
        /// Used to identify what view is currently selected.
        /// Either a full view or a view that has been assigned
        /// to a tool/page/block item.
        /// </summary>
        public SPListView selectedView;

        /// <summary>
        /// This is a ContentLink to the parent folder.
        /// This is used to update a SharePoint item.
        /// </summary>
        public ContentReference ContentLink;

        #endregion

        #region Properties

        public Guid GUID { get; set; }

        public int Id { get; set; }

        public int FileSystemObjectType { get; set; }

        public string Title { get; set; }

        public string EncodedAbsUrl { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public SPList ParentList { get; set; }

        public SPFile File { get; set; }

        public SPFolder Folder { get; set; }

        public string FileUrl { get; set; }

        public string FolderUrl { get; set; }

        /// <summary>
        /// To take care of System.Web.Mvc.Html.InputExtensions.EditorFor for SPListViewItems
        /// that don't have any fields with their "Title" name.  In this case, if the item is a
        /// SPFile, use FileLeafRef.  If the item is a SPFolder, use FileLeafRef.  This will
        /// ensure that we don't get a runtime error.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // An empty Title is kept; only null falls back to the folder or file name.
                return Title != null ? Title : FileLeafRef;
            }
        }

        protected virtual string FileLeafRef
        {
            get
            {
                // Folder takes precedence over File; with neither, the name is the empty string.
                if (Folder != null)
                {
                    return Folder.Name;
                }
                return File != null ? File.Name : string.Empty;
            }
        }

        public bool? VideoSetShowDownloadLink { get; set; }

        public bool? VideoSetShowEmbedLink { get; set; }

        /// <summary>
        /// This is a reference to the CMS folder this SharePoint item is attached to.
        /// </summary>
        public int entryPointId { get; set; }

        /// <summary>
        /// This is a reference to the SharePoint folder this SharePoint item is attached to.
        /// </summary>
        public string ParentFolderName { get; set; }

        /// <summary>
        /// This is a reference to the Guid of the parent folder this SharePoint item is attached to in SharePoint.
        /// </summary>
        public Guid ParentFolderSharePointGuid { get; set; }

        /// <summary>
        /// This is a reference to the CMS folder id of the CMS folder at the root of the SharePoint 
        /// folder structure that synchronizes to CMS.
        /// </summary>
        public int rootCMSFolderEntryPointID { get; set; }

        #endregion

    }
}
