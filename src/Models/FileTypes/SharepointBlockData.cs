/*
 * CMS block type that stores a SharePoint list item: its creation time, raw JSON and SharePoint
 * identifiers. Properties marked Editable(false, AllowInitialValue = true) can be set when the
 * content is first created but not edited afterwards.
 */
using System;
using System.ComponentModel.DataAnnotations;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    [ContentType(
       DisplayName = "SharePointBlockData",
       Description = "")]
    public class SharePointBlockData : BlockData, ISharePointItem
    {
        public virtual DateTime Created { get; set; }

        public virtual string Json{ get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual string SharePointGUID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual DateTime SharePointTimeLastModified { get; set; }

        /// <summary>
        /// A computed, non-virtual property, so every instance of this type reports ListItem.
        /// </summary>
        [Editable(false, AllowInitialValue = true)]
        public SharePointItemType Type { get { return SharePointItemType.ListItem; } }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ListID { get; set; }

        [Editable(false, AllowInitialValue = true)]
        public virtual string ViewID { get; set; }
    }
}
