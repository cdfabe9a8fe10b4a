// Stand-in for the CMS host's search (EPiServer.Search, ContentSearchHandler), written from the add-on's calls:
// an in-memory index of content items, each with its virtual path (the guids from the root down to it).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Search;

namespace EPiServer.Search
{
    public class IndexItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public IList<string> VirtualPathNodes { get; set; }
    }

    /// <summary>The index settings handed to a content search handler (the in-memory host keeps one index).</summary>
    public class SearchIndexConfig { }

    public class SearchSection
    {
        public bool Active { get; set; }
    }

    public static class SearchSettings
    {
        /// <summary>Active unless "episerver:SearchActive" in appSettings says false.</summary>
        public static SearchSection Config { get; set; } = new SearchSection { Active = !string.Equals(ConfigurationManager.AppSettings["episerver:SearchActive"], "false", StringComparison.OrdinalIgnoreCase) };
    }

    public class SearchHandler
    {
        readonly Dictionary<string, IndexItem> _items = new Dictionary<string, IndexItem>();
        readonly object _lock = new object();

        public IEnumerable<IndexItem> IndexedItems
        {
            get { lock (_lock) return _items.Values.ToList(); }
        }

        public virtual void UpdateIndex(IndexItem item)
        {
            lock (_lock) _items[item.Id] = item;
        }

        /// <summary>Removes every item whose virtual path starts with the given nodes.</summary>
        public virtual void RemoveByVirtualPath(ICollection<string> virtualPathNodes)
        {
            var prefix = virtualPathNodes.ToList();
            lock (_lock)
                foreach (var key in _items.Where(i => i.Value.VirtualPathNodes.Count >= prefix.Count && i.Value.VirtualPathNodes.Take(prefix.Count).SequenceEqual(prefix)).Select(i => i.Key).ToList())
                    _items.Remove(key);
        }
    }
}

namespace EPiServer
{
    /// <summary>Indexes content through the search handler.</summary>
    public class ContentSearchHandler
    {
        readonly SearchHandler _searchHandler;
        readonly IContentRepository _contentRepository;

        public ContentSearchHandler(SearchHandler searchHandler, IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, SearchIndexConfig searchIndexConfig)
        {
            _searchHandler = searchHandler;
            _contentRepository = contentRepository;
        }

        public bool ServiceActive { get; set; }

        /// <summary>The content guids from the root down to the content itself.</summary>
        public static ICollection<string> GetVirtualPathNodes(ContentReference contentLink, IContentRepository contentRepository)
        {
            var content = contentRepository.Get<IContent>(contentLink);
            var nodes = contentRepository.GetAncestors(contentLink).Reverse().Select(a => a.ContentGuid.ToString()).ToList();
            nodes.Add(content.ContentGuid.ToString());
            return nodes;
        }

        public virtual void RemoveItemsByVirtualPath(ICollection<string> virtualPathNodes)
        {
            if (ServiceActive) _searchHandler.RemoveByVirtualPath(virtualPathNodes);
        }

        public virtual void UpdateItem(IContent content)
        {
            if (!ServiceActive) return;
            _searchHandler.UpdateIndex(new IndexItem
            {
                Id = content.ContentGuid + "|" + DataAbstraction.LanguageBranchRepository.DefaultLanguage,
                Title = content.Name,
                VirtualPathNodes = GetVirtualPathNodes(content.ContentLink, _contentRepository).ToList()
            });
        }

        /// <summary>Indexes the published content; the add-on's handler overrides it to index the content it synced.</summary>
        public virtual void IndexPublishedContent() { }

        public virtual void ReIndex() { IndexPublishedContent(); }
    }
}
