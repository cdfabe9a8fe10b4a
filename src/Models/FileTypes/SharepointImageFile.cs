/*
 * CMS image type for SharePoint library files, with the same creation-only SharePoint identifiers
 * as the other library types.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;

namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    /// <summary>
    /// Files with these extensions map to this content type; the video type claims a different
    /// extension set.
    /// </summary>
    [MediaDescriptor(ExtensionString = "jpg,jpeg,jpe,ico,gif,bmp,png")]
    [ContentType(GUID = "52C6DAC6-A321-4F21-A535-12DB6CD4062A")]
    public class SharepointImageFile : ImageData, ISharePointItem
    {
        [Editable(false, AllowInitialValue = true)]
        public virtual string SharePointGUID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual System.DateTime SharePointTimeLastModified { get; set; }

        /// <summary>
        /// Fixed to LibraryItem, matching the other library file types.
        /// </summary>
        [Editable(false, AllowInitialValue = true)]
        public SharePointItemType Type { get { return SharePointItemType.LibraryItem; } }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ListID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ViewID { get; set; }
    }
}
