/*
 * Holds a SharePoint list, view and optional list item together and derives two string keys from
 * them. UniqueKey identifies the combination and is used to look up the mapped CMS content link
 * lazily. ToMappingUrl pairs the view id with a server-relative folder or file URL. ContentLink
 * asks the mapping repository only while the stored link is null or empty.
 */
using System;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// Wraps a SharePoint list or list item, list view combination.
    /// </summary>
    public class ModelWrapper : IModelWrapper
    {
        private ContentReference _contentLink;
        public ContentReference ContentLink
        {
            get
            {
                // A resolved link is kept in the field; if the repository returns null, the lookup
                // runs again on every later read.
                if (ContentReference.IsNullOrEmpty(_contentLink))
                {
                    _contentLink = ServiceLocator.Current.GetInstance<ISharePointContentMappingRepository>().GetContentLink(this.UniqueKey());
                }
                return _contentLink;
            }
            set
            {
                _contentLink = value;
            }
        }
        public bool IsFile { get; private set; }
        public SPList List { get; set; }
        public SPListView View { get; set; }
        public SPListItem ListItem { get; set; }
        public Uri BlobUri { get; set; }

        public ModelWrapper(SPList list, SPListView view, SPListItem listItem, bool isFile = false)
        {
            List = list;
            View = view;
            ListItem = listItem;
            IsFile = isFile;
        }

        public string UniqueKey()
        {
            return (ListItem == null) 
                ? String.Format("{0}~{1}", List.Id, View.Id)
                : String.Format("{0}~{1}~{2}", List.Id, View.Id, ListItem.Id);
        }

        public string ToMappingUrl()
        {
            // With an item, IsFile chooses the file URL over the folder URL. With no item, the
            // list's root folder URL is used. With no view, the result is an empty string.
            if (View != null && ListItem != null)
                return String.Format("{0}~{1}", View.Id, IsFile ? ListItem.File.ServerRelativeUrl : ListItem.Folder.ServerRelativeUrl);
            else if (View != null && List != null)
                return String.Format("{0}~{1}", View.Id, List.RootFolder.ServerRelativeUrl);
            else
                return String.Empty;
        }
    }
}
