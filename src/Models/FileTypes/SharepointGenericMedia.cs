/*
 * CMS media type for SharePoint library files. It carries the SharePoint GUID, last-modified time,
 * list ID and view ID, each settable only at creation.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    /// <summary>
    /// Has no MediaDescriptor, unlike the image and video types in this folder.
    /// </summary>
    [ContentType(GUID = "BF0967F4-27BE-4EE4-BA40-EBAE307264B2")]
    public class SharepointGenericMedia : MediaData, ISharePointItem
    {
        [Editable(false, AllowInitialValue = true)]
        public virtual string SharePointGUID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual System.DateTime SharePointTimeLastModified { get; set; }

        /// <summary>
        /// Always LibraryItem; the value is computed, not stored.
        /// </summary>
        [Editable(false, AllowInitialValue = true)]
        public SharePointItemType Type { get { return SharePointItemType.LibraryItem; } }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ListID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ViewID { get; set; }
    }
}
