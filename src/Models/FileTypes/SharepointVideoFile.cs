/*
 * CMS video type for SharePoint library files, with the same creation-only SharePoint identifiers
 * as the image and generic media types.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;

namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    /// <summary>
    /// Files with these extensions map to this type instead of the image type.
    /// </summary>
    [MediaDescriptor(ExtensionString = "flv,mp4,webm,swf")]
    [ContentType(GUID = "92700CD2-BCAB-4C3B-BD5E-14BBB9DFFD4F")]
    public class SharepointVideoFile : VideoData, ISharePointItem
    {
        [Editable(false, AllowInitialValue = true)]
        public virtual string SharePointGUID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual System.DateTime SharePointTimeLastModified { get; set; }

        /// <summary>
        /// Fixed to LibraryItem and computed on each read.
        /// </summary>
        [Editable(false, AllowInitialValue = true)]
        public SharePointItemType Type { get { return SharePointItemType.LibraryItem; } }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ListID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ViewID { get; set; }
    }
}
