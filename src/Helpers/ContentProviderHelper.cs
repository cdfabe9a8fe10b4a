/*
 * Looks up content in the Episerver content tree in two ways: a depth-first search for a folder by
 * name, and a scan of one folder's children for a SharePoint item by GUID. Both read through a
 * content repository held in a static field. Every constructor assigns that field, so the last
 * instance built decides the repository that all instances use.
 */
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Providers;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System;
using System.Diagnostics.CodeAnalysis;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    public class ContentProviderHelper : IContentProviderHelper
    {
        private IServiceLocator _serviceLocator;
        private static IContentRepository _contentRepository;

        /// <summary>
        /// The content provider registered under the key "sharepointcontent".
        /// </summary>
        public static SharePointMediaProvider SharePointMediaProvider
        {
            // Null when no provider has that key or when the provider is not a
            // SharePointMediaProvider.
            get { return ServiceLocator.Current.GetInstance<IContentProviderManager>().GetProvider("sharepointcontent") as SharePointMediaProvider; }
        }

        [ExcludeFromCodeCoverage]
        public ContentProviderHelper()
        {
            _serviceLocator = EPiServer.ServiceLocation.ServiceLocator.Current;
            _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
        }

        internal ContentProviderHelper(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
            _contentRepository = serviceLocator.GetInstance<IContentRepository>();
        }

        [Obsolete("FindRecursiveFolders is obsolete since it only returns the first folder it finds with the name specified.")]
        public ContentReference FindRecursiveFolders(string name, ContentReference startRef = null)
        {
            // Defaults to the current site's global assets root.
            if (startRef == null)
                startRef = SiteDefinition.Current.GlobalAssetsRoot;

            var contentFolders = _contentRepository.GetChildren<ContentFolder>(startRef);

            foreach (var cf in contentFolders)
            {
                if (cf.Name == name)
                    return cf.ContentLink;

                // The search is pre-order and depth-first. With children [A, X], where A holds a
                // folder named X, the X inside A is returned before the sibling X. Names are
                // compared case-sensitively.
                var childFolders = FindRecursiveFolders(name, cf.ContentLink);

                if (childFolders != null)
                    return childFolders;
            }

            return null;
        }

        public ContentReference FindMediaInFolder(Guid SPItemGuid, ContentReference folderRef)
        {
            var contentFolders = _contentRepository.GetChildren<IContent>(folderRef);

            foreach (var cf in contentFolders)
            {
                if (cf is ISharePointItem)
                {
                    var item = cf as ISharePointItem;
                    // Only direct children are checked. SharePointGUID must equal the Guid's
                    // lowercase hyphenated ToString form exactly. Returns null when nothing
                    // matches.
                    if (SPItemGuid.ToString().Equals(item.SharePointGUID))
                        return cf.ContentLink;
                }
            }

            return null;
        }
    }
}
