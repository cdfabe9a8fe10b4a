using System;

namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    /// <summary>
    /// Defines the base methods and properties for all CMS created SharePoint Items
    /// </summary>
    public interface ISharePointItem
    {
        /// <summary>
        /// Gets or sets the SharePointGUID which is set when the file was created in SharePoint
        /// </summary>
        string SharePointGUID { get; set; }

        /// <summary>
        /// Gets or sets the SharePointTimeLastModified which is set when the file was created in SharePoint
        /// </summary>
        DateTime SharePointTimeLastModified { get; set; }

        /// <summary>
        /// Gets the type of the file we're allowing saving items via the SharePoint bridge
        /// </summary>
        SharePointItemType Type { get; }


        /// <summary>
        /// Used by LibraryViews
        /// </summary>
        string ListID { get; set; }

        /// <summary>
        /// Used By Library Views
        /// </summary>
        string ViewID { get; set; }
    }
}
