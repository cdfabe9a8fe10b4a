using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace EPiServer.ConnectForSharePoint.Models
{
    /// <summary>
    /// Data source of the admin page's folder tree: the global assets root on top and the content
    /// folders below it, each node's path being the folder's content id.
    /// </summary>
    public class SharepointContentDataSource : HierarchicalDataSourceControl
    {
        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            return new FolderView(viewPath);
        }

        /// <summary>
        /// An empty path selects the global assets root; any other path selects the child folders
        /// of the content it names.
        /// </summary>
        private class FolderView : HierarchicalDataSourceView
        {
            private readonly string _viewPath;

            public FolderView(string viewPath)
            {
                _viewPath = viewPath;
            }

            public override IHierarchicalEnumerable Select()
            {
                var contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
                if (string.IsNullOrEmpty(_viewPath))
                {
                    return new FolderNodes(new[] { contentRepository.Get<IContent>(SiteDefinition.Current.GlobalAssetsRoot) });
                }

                return new FolderNodes(contentRepository.GetChildren<ContentFolder>(new ContentReference(_viewPath)));
            }
        }

        /// <summary>
        /// The nodes of one level of the tree.
        /// </summary>
        private class FolderNodes : List<FolderNode>, IHierarchicalEnumerable
        {
            public FolderNodes(IEnumerable<IContent> contents)
                : base(contents.Select(content => new FolderNode(content)))
            {
            }

            public IHierarchyData GetHierarchyData(object enumeratedItem)
            {
                return (IHierarchyData)enumeratedItem;
            }
        }

        /// <summary>
        /// One folder of the tree.
        /// </summary>
        public class FolderNode : IHierarchyData
        {
            private readonly IContent _content;

            public FolderNode(IContent content)
            {
                _content = content;
            }

            public string Name
            {
                get { return _content.Name; }
            }

            public ContentReference ContentLink
            {
                get { return _content.ContentLink; }
            }

            public bool HasChildren
            {
                get { return ServiceLocator.Current.GetInstance<IContentRepository>().GetChildren<ContentFolder>(_content.ContentLink).Any(); }
            }

            public object Item
            {
                get { return _content; }
            }

            public string Path
            {
                get { return _content.ContentLink.ID.ToString(); }
            }

            public string Type
            {
                get { return typeof(ContentFolder).Name; }
            }

            public IHierarchicalEnumerable GetChildren()
            {
                return new FolderNodes(ServiceLocator.Current.GetInstance<IContentRepository>().GetChildren<ContentFolder>(_content.ContentLink));
            }

            /// <summary>
            /// The global assets root is the top of the tree and has no parent in it.
            /// </summary>
            public IHierarchyData GetParent()
            {
                if (_content.ContentLink.CompareToIgnoreWorkID(SiteDefinition.Current.GlobalAssetsRoot))
                {
                    return null;
                }

                return new FolderNode(ServiceLocator.Current.GetInstance<IContentRepository>().Get<IContent>(_content.ParentLink));
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
