// Stand-in for the CMS host's content repository (DataFactory / IContentRepository) and content providers,
// written from the add-on's calls: an in-memory tree with root, wastebasket and global assets root; references
// that carry a provider name go to the content provider registered under that name.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Cache;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using EPiServer.Web;

namespace EPiServer
{
    public class ContentEventArgs : EventArgs
    {
        public ContentEventArgs(ContentReference contentLink) { ContentLink = contentLink; }
        public ContentReference ContentLink { get; set; }
    }

    public class CopyContentEventArgs : ContentEventArgs
    {
        public CopyContentEventArgs(ContentReference contentLink, ContentReference sourceContentLink) : base(contentLink) { SourceContentLink = sourceContentLink; }
        public ContentReference SourceContentLink { get; private set; }
    }

    public interface IContentEvents
    {
        event EventHandler<ContentEventArgs> CreatedContent;
    }

    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings);
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action);
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        void Move(ContentReference contentLink, ContentReference destination);
        void MoveToWastebasket(ContentReference contentLink);
        void Delete(ContentReference contentLink, bool forceDelete);
        void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
    }

    /// <summary>The in-memory content tree. DataFactory.Instance is the repository the service locator hands out.</summary>
    public class DataFactory : IContentRepository, IContentEvents
    {
        /// <summary>
        /// The whole local tree is held in this dictionary, one item per ID, and is gone with this
        /// instance; the CMS keeps its content in a database.
        /// </summary>
        readonly Dictionary<int, IContent> _contents = new Dictionary<int, IContent>();
        readonly object _lock = new object();
        int _lastId;

        readonly IContentTypeRepository _contentTypes;
        readonly ContentFactory _contentFactory;
        readonly ContentSecurityRepository _security;
        readonly UrlSegmentHandler _urlSegments;
        readonly ServiceAccessor<IContentProviderManager> _providers;

        public DataFactory(IContentTypeRepository contentTypes, ContentFactory contentFactory, ContentSecurityRepository security,
            UrlSegmentHandler urlSegments, ServiceAccessor<IContentProviderManager> providers)
        {
            _contentTypes = contentTypes;
            _contentFactory = contentFactory;
            _security = security;
            _urlSegments = urlSegments;
            _providers = providers;
            AddSystemContent(new PageData(), ContentReference.RootPage, ContentReference.EmptyReference, "Root", "SysRoot");
            AddSystemContent(new PageData(), ContentReference.WasteBasket, ContentReference.RootPage, "Recycle Bin", "SysRoot");
            AddSystemContent(new ContentFolder(), ContentReference.GlobalBlockFolder, ContentReference.RootPage, "SysGlobalAssets", "SysContentFolder");
            _lastId = ContentReference.GlobalBlockFolder.ID;
        }

        void AddSystemContent(BasicContent content, ContentReference link, ContentReference parent, string name, string typeName)
        {
            content.ContentLink = link;
            content.ParentLink = parent;
            content.Name = name;
            content.ContentGuid = Guid.NewGuid();
            content.ContentTypeID = _contentTypes.Load(typeName).ID;
            ((IRoutable)content).RouteSegment = name == "SysGlobalAssets" ? "globalassets" : null;
            _contents[link.ID] = content;
        }

        public static DataFactory Instance { get { return ServiceLocator.Current.GetInstance<DataFactory>(); } }

        public event EventHandler<ContentEventArgs> CreatedContent;
        public event EventHandler<ContentEventArgs> MovedContent;

        internal int NextId()
        {
            lock (_lock) return ++_lastId;
        }

        internal IList<IContent> AllLocalContent()
        {
            lock (_lock) return _contents.Values.ToList();
        }

        ContentProvider ProviderOf(ContentReference contentLink)
        {
            if (contentLink == null || !contentLink.IsExternalProvider) return null;
            var provider = _providers().GetProvider(contentLink.ProviderName);
            if (provider == null) throw new ContentNotFoundException(contentLink);
            return provider;
        }

        IContent LoadOrNull(ContentReference contentLink)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) return null;
            var provider = ProviderOf(contentLink);
            if (provider == null)
            {
                IContent local;
                lock (_lock) _contents.TryGetValue(contentLink.ID, out local);
                return local;
            }
            var cached = CacheManager.Get(DataFactoryCache.PageMasterLanguageCacheKey(contentLink)) as IContent;
            if (cached != null) return cached;
            var content = provider.LoadContentInternal(contentLink, LanguageSelector.AutoDetect());
            if (content == null) return null;
            CacheManager.Insert(DataFactoryCache.PageMasterLanguageCacheKey(contentLink), content,
                new CacheEvictionPolicy(TimeSpan.Zero, CacheTimeoutType.Undefined, new[] { DataFactoryCache.PageCommonCacheKey(contentLink) }));
            return content;
        }

        public T Get<T>(ContentReference contentLink) where T : IContentData
        {
            var content = LoadOrNull(contentLink);
            if (content == null) throw new ContentNotFoundException(contentLink);
            if (!(content is T)) throw new TypeMismatchException(contentLink, typeof(T), content.GetType());
            return (T)content;
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData
        {
            content = default(T);
            IContent loaded;
            try { loaded = LoadOrNull(contentLink); }
            catch (ContentNotFoundException) { return false; }
            if (!(loaded is T)) return false;
            content = (T)loaded;
            return true;
        }

        /// <summary>
        /// The LoaderOptions argument is ignored in this stub, so every link is loaded with the
        /// same automatic language choice; in the CMS the loader options choose the language and
        /// fallback used for the items.
        /// </summary>
        public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings)
        {
            var items = new List<IContent>();
            foreach (var link in contentLinks)
            {
                IContent content;
                if (TryGet(link, out content)) items.Add(content);
            }
            return items;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            var children = new List<IContent>();
            if (!contentLink.IsExternalProvider)
            {
                lock (_lock) children.AddRange(_contents.Values.Where(c => c.ParentLink != null && c.ParentLink.ID == contentLink.ID && !c.ParentLink.IsExternalProvider).OrderBy(c => c.ContentLink.ID));
            }
            foreach (var provider in _providers().ProviderMap.Providers)
            {
                if (!contentLink.CompareToIgnoreWorkID(provider.EntryPoint) && contentLink.ProviderName != provider.ProviderKey) continue;
                bool languageSpecific;
                foreach (var child in provider.LoadChildrenInternal(contentLink, LanguageBranchRepository.DefaultLanguage, out languageSpecific))
                {
                    IContent content;
                    if (TryGet(child.ContentLink, out content)) children.Add(content);
                }
            }
            return children.OfType<T>().ToList();
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var result = new List<ContentReference>();
            var queue = new Queue<ContentReference>(new[] { contentLink });
            lock (_lock)
            {
                while (queue.Count > 0)
                {
                    var parent = queue.Dequeue();
                    foreach (var child in _contents.Values.Where(c => c.ParentLink != null && c.ParentLink.ID == parent.ID).OrderBy(c => c.ContentLink.ID))
                    {
                        result.Add(child.ContentLink);
                        queue.Enqueue(child.ContentLink);
                    }
                }
            }
            return result;
        }

        public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
        {
            var ancestors = new List<IContent>();
            var content = Get<IContent>(contentLink);
            while (!ContentReference.IsNullOrEmpty(content.ParentLink) && ancestors.Count < 1000)
            {
                content = Get<IContent>(content.ParentLink);
                ancestors.Add(content);
            }
            return ancestors;
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData
        {
            var contentType = _contentTypes.Load(typeof(T));
            if (contentType == null) throw new ArgumentException("No content type for " + typeof(T).FullName);
            return GetDefault<T>(parentLink, contentType.ID);
        }

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData
        {
            var contentType = _contentTypes.Load(contentTypeID);
            if (contentType == null) throw new ArgumentException("No content type with id " + contentTypeID);
            var provider = ProviderOf(parentLink);
            var content = provider != null
                ? provider.GetDefaultContent(Get<IContent>(parentLink), contentTypeID, LanguageSelector.AutoDetect())
                : _contentFactory.CreateContent(contentType);
            content.ParentLink = parentLink;
            content.ContentLink = ContentReference.EmptyReference;
            if (content.ContentGuid == Guid.Empty) content.ContentGuid = Guid.NewGuid();
            var versionable = content as IVersionable;
            if (versionable != null) versionable.Status = VersionStatus.NotCreated;
            return (T)content;
        }

        public ContentReference Save(IContent content, SaveAction action)
        {
            return Save(content, action, action == SaveAction.Publish ? AccessLevel.Publish : AccessLevel.Edit);
        }

        /// <summary>
        /// This stub keeps one copy per content ID: each save replaces the stored item and returns
        /// a reference without a version. The CMS instead keeps every saved version under its own
        /// work ID.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var provider = ProviderOf(content.ContentLink);
            if (provider != null) return provider.Save(content, action);

            var isNew = ContentReference.IsNullOrEmpty(content.ContentLink);
            if (isNew && ContentReference.IsNullOrEmpty(content.ParentLink)) throw new InvalidOperationException("New content needs a parent");
            _security.Demand(isNew ? content.ParentLink : content.ContentLink, access);

            var stored = (IContent)((IReadOnly)content).CreateWritableClone();
            var routable = stored as IRoutable;
            if (routable != null && string.IsNullOrEmpty(routable.RouteSegment)) routable.RouteSegment = _urlSegments.GetUrlSegment(stored.Name);
            var versionable = stored as IVersionable;
            if (versionable != null)
            {
                if (action == SaveAction.Publish)
                {
                    versionable.Status = VersionStatus.Published;
                    if (!versionable.StartPublish.HasValue) versionable.StartPublish = DateTime.Now;
                }
                else if (versionable.Status == VersionStatus.NotCreated) versionable.Status = VersionStatus.CheckedOut;
            }

            lock (_lock)
            {
                IContent existing = null;
                if (isNew)
                {
                    if (!_contents.ContainsKey(stored.ParentLink.ID)) throw new ContentNotFoundException(stored.ParentLink);
                    stored.ContentLink = new ContentReference(++_lastId);
                    if (stored.ContentGuid == Guid.Empty) stored.ContentGuid = Guid.NewGuid();
                }
                else if (!_contents.TryGetValue(stored.ContentLink.ID, out existing)) throw new ContentNotFoundException(stored.ContentLink);
                else stored.ParentLink = existing.ParentLink; // saving never moves content, Move does
                stored.ContentLink = stored.ContentLink.ToReferenceWithoutVersion();
                stored.IsDeleted = IsUnderWastebasket(stored.ParentLink);
                _contents[stored.ContentLink.ID] = stored;
            }
            content.ContentLink = stored.ContentLink;
            // Only the creation of new content raises an event in this stub. The CMS also raises
            // its saving, saved, publishing and published events for a save.
            if (isNew) Raise(CreatedContent, new ContentEventArgs(stored.ContentLink));
            return stored.ContentLink;
        }

        bool IsUnderWastebasket(ContentReference link)
        {
            for (var depth = 0; depth < 1000 && !ContentReference.IsNullOrEmpty(link); depth++)
            {
                if (link.ID == ContentReference.WasteBasket.ID && !link.IsExternalProvider) return true;
                IContent content;
                if (!_contents.TryGetValue(link.ID, out content)) return false;
                link = content.ParentLink;
            }
            return false;
        }

        public void Move(ContentReference contentLink, ContentReference destination)
        {
            Move(contentLink, destination, AccessLevel.Edit, AccessLevel.Create);
        }

        void Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            if (contentLink.IsExternalProvider || destination.IsExternalProvider) throw new NotSupportedException("Content of a content provider cannot be moved in the in-memory host");
            _security.Demand(contentLink, requiredSourceAccess);
            _security.Demand(destination, requiredDestinationAccess);
            lock (_lock)
            {
                IContent content;
                if (!_contents.TryGetValue(contentLink.ID, out content)) throw new ContentNotFoundException(contentLink);
                if (!_contents.ContainsKey(destination.ID)) throw new ContentNotFoundException(destination);
                if (destination.ID == contentLink.ID || GetDescendents(contentLink).Any(d => d.ID == destination.ID))
                    throw new InvalidOperationException("Content cannot be moved below itself");
                var clone = (IContent)((IReadOnly)content).CreateWritableClone();
                clone.ParentLink = destination.ToReferenceWithoutVersion();
                Store(clone);
                foreach (var descendant in GetDescendents(contentLink)) Store((IContent)((IReadOnly)_contents[descendant.ID]).CreateWritableClone());
            }
            // The arguments carry only the moved link. In the CMS, a move's arguments also give
            // the original parent and the target.
            Raise(MovedContent, new ContentEventArgs(contentLink.ToReferenceWithoutVersion()));
        }

        void Store(IContent clone)
        {
            clone.IsDeleted = IsUnderWastebasket(clone.ParentLink);
            _contents[clone.ContentLink.ID] = clone;
        }

        public void MoveToWastebasket(ContentReference contentLink)
        {
            Move(contentLink, ContentReference.WasteBasket, AccessLevel.Delete, AccessLevel.NoAccess);
        }

        public void Delete(ContentReference contentLink, bool forceDelete)
        {
            Delete(contentLink, forceDelete, AccessLevel.Delete);
        }

        public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) throw new ContentNotFoundException(contentLink ?? ContentReference.EmptyReference);
            if (contentLink.IsExternalProvider) throw new NotSupportedException("Content of a content provider cannot be deleted in the in-memory host");
            if (contentLink.ID <= ContentReference.GlobalBlockFolder.ID) throw new InvalidOperationException("System content cannot be deleted");
            _security.Demand(contentLink, access);
            lock (_lock)
            {
                if (!_contents.ContainsKey(contentLink.ID)) throw new ContentNotFoundException(contentLink);
                var descendants = GetDescendents(contentLink).ToList();
                if (descendants.Count > 0 && !forceDelete) throw new InvalidOperationException("Content " + contentLink + " has children; delete them first or force the delete");
                foreach (var link in descendants.Concat(new[] { contentLink }))
                {
                    _contents.Remove(link.ID);
                    _security.Remove(link);
                }
            }
        }

        void Raise(EventHandler<ContentEventArgs> handler, ContentEventArgs args)
        {
            if (handler != null) handler(this, args);
        }
    }

    public static class DataFactoryCache
    {
        public static string PageCommonCacheKey(ContentReference contentLink) { return "EPContent:Common:" + contentLink.ToReferenceWithoutVersion(); }
        public static string PageMasterLanguageCacheKey(ContentReference contentLink) { return "EPContent:Master:" + contentLink; }
        public static string ChildrenCacheKey(ContentReference contentLink) { return "EPContent:Children:" + contentLink.ToReferenceWithoutVersion(); }
    }

    /// <summary>The host's object cache; removing a key also removes the entries that depend on it.</summary>
    public static class CacheManager
    {
        class Entry
        {
            public object Value;
            public DateTime Expires;
            public TimeSpan Sliding;
            public string[] DependsOn;
        }

        static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        static readonly object Lock = new object();

        public static object Get(string key)
        {
            lock (Lock)
            {
                Entry entry;
                if (!Entries.TryGetValue(key, out entry)) return null;
                if (entry.Expires < DateTime.UtcNow) { RemoveLocked(key); return null; }
                if (entry.Sliding > TimeSpan.Zero) entry.Expires = DateTime.UtcNow + entry.Sliding;
                return entry.Value;
            }
        }

        public static void Insert(string key, object value) { Insert(key, value, null); }

        public static void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
        {
            var entry = new Entry { Value = value, Expires = DateTime.MaxValue, DependsOn = new string[0] };
            if (evictionPolicy != null)
            {
                if (evictionPolicy.Expiration > TimeSpan.Zero && evictionPolicy.TimeoutType != CacheTimeoutType.Undefined)
                {
                    entry.Expires = DateTime.UtcNow + evictionPolicy.Expiration;
                    if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding) entry.Sliding = evictionPolicy.Expiration;
                }
                entry.DependsOn = evictionPolicy.CacheKeys.ToArray();
            }
            lock (Lock)
            {
                RemoveLocked(key);
                Entries[key] = entry;
            }
        }

        public static void Remove(string key)
        {
            lock (Lock) RemoveLocked(key);
        }

        /// <summary>The in-memory host runs on one server, so the local removal is the whole removal.</summary>
        public static void RemoveLocalOnly(string key) { Remove(key); }

        internal static void Clear()
        {
            lock (Lock) Entries.Clear();
        }

        static void RemoveLocked(string key)
        {
            Entries.Remove(key);
            foreach (var dependent in Entries.Where(e => e.Value.DependsOn.Contains(key)).Select(e => e.Key).ToList()) RemoveLocked(dependent);
        }
    }

    public static class UriSupport
    {
        /// <summary>Joins two URL parts with exactly one '/' between them.</summary>
        public static string Combine(string first, string second)
        {
            if (string.IsNullOrEmpty(first)) return second;
            if (string.IsNullOrEmpty(second)) return first;
            return first.TrimEnd('/') + "/" + second.TrimStart('/');
        }
    }

    public class Url
    {
        public static string Decode(string url) { return System.Web.HttpUtility.UrlDecode(url); }
    }
}

namespace EPiServer.Core
{
    public class GetChildrenReferenceResult
    {
        public ContentReference ContentLink { get; set; }
        public bool IsLeafNode { get; set; }
        public Type ModelType { get; set; }
    }

    /// <summary>Serves content from outside the tree; the repository hands it every reference carrying its key.</summary>
    public abstract class ContentProvider
    {
        readonly ServiceAccessor<IContentTypeRepository> _contentTypeRepository;

        protected ContentProvider(ContentFactory contentFactory, ServiceAccessor<IContentTypeRepository> contentTypeRepository, TemplateResolver templateResolver,
            UrlSegmentHandler urlSegmentHandler, ILanguageBranchRepository languageBranchRepository, IFolderIDGenerator folderIdGenerator,
            IContentCopyHandler contentCopyHandler, IValidationService validationService)
        {
            ContentFactory = contentFactory;
            _contentTypeRepository = contentTypeRepository;
        }

        /// <summary>The key set when the host registered the provider.</summary>
        public string Name { get; internal set; }
        public virtual string ProviderKey { get { return Name; } }

        /// <summary>The local content under which the provider's content shows; empty when it has none.</summary>
        public ContentReference EntryPoint
        {
            get { var link = EntryPointAccessor != null ? EntryPointAccessor() : null; return link ?? ContentReference.EmptyReference; }
        }

        internal Func<ContentReference> EntryPointAccessor { get; set; }

        protected ContentFactory ContentFactory { get; private set; }
        protected IContentTypeRepository ContentTypeRepository { get { return _contentTypeRepository(); } }

        protected abstract IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);

        /// <summary>A provider that lists nothing has no children.</summary>
        protected virtual IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            languageSpecific = false;
            return new List<GetChildrenReferenceResult>();
        }

        public virtual ContentReference Save(IContent content, SaveAction action)
        {
            throw new NotSupportedException("Content provider '" + ProviderKey + "' does not save content");
        }

        public virtual IContent GetDefaultContent(IContent parentContent, int contentTypeID, ILanguageSelector languageSelector)
        {
            var content = ContentFactory.CreateContent(ContentTypeRepository.Load(contentTypeID));
            content.ParentLink = parentContent.ContentLink;
            return content;
        }

        internal IContent LoadContentInternal(ContentReference contentLink, ILanguageSelector selector) { return LoadContent(contentLink, selector); }

        internal IList<GetChildrenReferenceResult> LoadChildrenInternal(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            return LoadChildrenReferencesAndTypes(contentLink, languageID, out languageSpecific) ?? new List<GetChildrenReferenceResult>();
        }
    }

    public class ContentProviderMap
    {
        readonly List<ContentProvider> _providers = new List<ContentProvider>();
        readonly object _lock = new object();

        /// <summary>Registers a provider under its name; entryPoint gives the local content it shows under.</summary>
        public void AddProvider(string name, ContentProvider provider, Func<ContentReference> entryPoint = null)
        {
            provider.Name = name;
            provider.EntryPointAccessor = entryPoint;
            lock (_lock)
            {
                _providers.RemoveAll(p => p.ProviderKey == provider.ProviderKey);
                _providers.Add(provider);
            }
        }

        public IList<ContentProvider> Providers
        {
            get { lock (_lock) return _providers.ToList(); }
        }

        public ContentProvider GetProvider(string providerKey)
        {
            lock (_lock) return _providers.FirstOrDefault(p => string.Equals(p.ProviderKey, providerKey, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface IContentProviderManager
    {
        ContentProviderMap ProviderMap { get; }
        ContentProvider GetProvider(string providerName);
    }

    public class ContentProviderManager : IContentProviderManager
    {
        readonly ContentProviderMap _map = new ContentProviderMap();
        public ContentProviderMap ProviderMap { get { return _map; } }
        public ContentProvider GetProvider(string providerName) { return _map.GetProvider(providerName); }
    }
}
