/*
 * Keeps a map from CMS content links to the SharePoint files and folders listed beneath them, so
 * the CMS tree can show SharePoint media without asking SharePoint on every read. The shared map
 * lives in CacheManager, and both BuildMapping and the expiry callback merge into it. A private
 * MemoryCache holds per-link snapshots, the supported media lists, load timestamps and view-query
 * text; the timestamps and query text are used to tell when SharePoint changed. Loading starts at
 * the entry point, whose groups come from the selected list views; any deeper link is resolved
 * through folder wrappers already in the map, so a link can be loaded only after its parent. When
 * a load finds newer items or a changed view query, it clears the CMS children and page caches for
 * the affected links.
 */
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;

namespace EPiServer.ConnectForSharePoint.Providers
{
    [ServiceConfiguration(ServiceType = typeof(ISharePointContentCacheProvider))]
    public class SharePointContentCacheProvider : ISharePointContentCacheProvider
    {
        /// <summary>
        /// Prefix for the private keys that hold timestamps and view data, and for the shared
        /// mapping key; mapping snapshots are stored under the bare content link string instead.
        /// </summary>
        private const string MainCacheKeyPart = "SharePointCache_";
        private const string CacheName = "SharePointContentCache";
        private static readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Per-instance cache for snapshots, timestamps, view queries and media lists; ResetCache
        /// disposes it and assigns a new one.
        /// </summary>
        private MemoryCache _cache = new MemoryCache(CacheName);
        /// <summary>
        /// Multiplier for the lifetime of load timestamps and view-query text: with ExpirationTime
        /// 10 they live 70 minutes, while snapshots live 10, so change checks still have a baseline
        /// after a snapshot expires.
        /// </summary>
        private int _numberMultiplyCacheTime = 7;
        /// <summary>
        /// Static, so every instance shares it even though each has its own _cache; Monitor locks
        /// are reentrant, so the nested locks taken on the same thread inside BuildMapping do not
        /// deadlock.
        /// </summary>
        private static readonly object _lockObject = new object();
        private static readonly string _dataMappingCacheKey = string.Concat(MainCacheKeyPart, "DataMapping");
        private static readonly string _supportMediaListCacheKey = string.Concat(MainCacheKeyPart, "SupportedMediaLists");
        /// <summary>
        /// Read on every access, so a settings change affects the next expiry policy or entry-point
        /// check.
        /// </summary>
        private static SharePointSettings _currentSettings => SharePointSettings.Current;
        private static ContentReference EntryPoint => _currentSettings.EntryPoint;

        /// <summary>
        /// Always asks SharePoint and recaches the result; CachedMediaLists goes to SharePoint only
        /// when nothing is cached.
        /// </summary>
        public IEnumerable<SPList> LatestMediaLists => GetSupportedMediaLists(true);
        public IEnumerable<SPList> CachedMediaLists => GetSupportedMediaLists(false);
        public Dictionary<string, List<IModelWrapper>> Files
        {
            get
            {
                var files = new Dictionary<string, List<IModelWrapper>>();
                lock (_lockObject)
                {
                    // Shallow copy: callers get their own key set, but the lists are the ones in
                    // the shared map, so editing a list changes the map.
                    files = new Dictionary<string, List<IModelWrapper>>(GetDataMapping().Files);
                }
                return files;
            }
        }
        public Dictionary<string, List<IModelWrapper>> Folders
        {
            get
            {
                var folders = new Dictionary<string, List<IModelWrapper>>();
                lock (_lockObject)
                {
                    // Same shallow copy as Files.
                    folders = new Dictionary<string, List<IModelWrapper>>(GetDataMapping().Folders);
                }
                return folders;
            }
        }

        /// <summary>
        /// Loads the items under parentLink, or takes them from the snapshot cache, and merges them
        /// into the shared map. The lock covers both steps, so readers going through Files or
        /// Folders do not see a half-merged map.
        /// </summary>
        public void BuildMapping(ContentReference parentLink)
        {
            _logger.Information("Build mapping for content link: {0}.", parentLink);
            Dictionary<string, List<IModelWrapper>> files;
            Dictionary<string, List<IModelWrapper>> folders;
            lock (_lockObject)
            {
                GetFilesAndFoldersBelongToContent(parentLink, out files, out folders, false);
                AddToMapping(files, folders);
            }
        }
        public void RebuildMapping()
        {
            _logger.Information("Remove all cached Files/Folders mapping.");
            // Order matters: the private cache is emptied first so BuildMapping cannot return an
            // old snapshot, then the shared map is dropped so GetDataMapping starts empty, and
            // only then is the tree rebuilt from the entry point.
            ResetCache();
            CacheManager.Remove(_dataMappingCacheKey);
            BuildMapping(EntryPoint);
        }
        public void RemoveFileFromCache(ContentReference contentLink, string serverRelativeUrl)
        {
            _logger.Information("Remove file from cache, contentLink: {0} - serverRelativeUrl: {1}.", contentLink, serverRelativeUrl);
            lock (_lockObject)
            {
                // Keys come from a copy, so rewriting the cache inside the loop does not disturb
                // the enumeration; each Files access makes a fresh copy but returns the same
                // shared lists.
                foreach (var folderKey in Files.Keys)
                {
                    var files = Files[folderKey];
                    if (files != null && files.Any(item => item.ListItem.File.ServerRelativeUrl.Equals(serverRelativeUrl, StringComparison.OrdinalIgnoreCase)))
                    {
                        _logger.Information("Found file item '{0}' in cache with its folder cache key: {1}.", serverRelativeUrl, folderKey);
                        // RemoveAll works on the list held by the shared map, so the file leaves
                        // the map directly; the snapshot written below only refreshes the
                        // per-folder cache entry.
                        files.RemoveAll(item => item.ListItem.File.ServerRelativeUrl.Equals(serverRelativeUrl, StringComparison.OrdinalIgnoreCase));

                        var updatedFiles = new Dictionary<string, List<IModelWrapper>>();
                        updatedFiles.Add(folderKey, files.ToList());

                        var updatedFolders = new Dictionary<string, List<IModelWrapper>>();
                        updatedFolders.Add(folderKey, Folders.ContainsKey(folderKey) ? Folders[folderKey] : new List<IModelWrapper>());

                        // Overwrites the snapshot for folderKey with just that folder's groups
                        // under the callback policy, so BuildMapping on that link returns the
                        // trimmed lists until the entry expires.
                        AddToCache(folderKey, new DataMapping { Files = updatedFiles, Folders = updatedFolders });
                    }
                }

                // Runs once after the loop, whether or not a matching file was found.
                RemovePageCommonCache(contentLink);
            }
        }

        /// <summary>
        /// Merges freshly loaded groups into the shared map in place; GetDataMapping returns the
        /// cached instance itself, so nothing is reinserted. An empty file group removes its key,
        /// while folder groups are stored even when empty.
        /// </summary>
        private void AddToMapping(Dictionary<string, List<IModelWrapper>> files, Dictionary<string, List<IModelWrapper>> folders)
        {
            var testFile = GetDataMapping().Files;
            foreach (var keyValue in files)
            {
                if (keyValue.Value.Count < 1)
                {
                    testFile.Remove(keyValue.Key);
                    continue;
                }

                if (testFile.ContainsKey(keyValue.Key))
                {
                    testFile[keyValue.Key] = files[keyValue.Key];
                }
                else
                {
                    testFile.Add(keyValue.Key, files[keyValue.Key]);
                }
            }

            var testFolder = GetDataMapping().Folders;
            foreach (var keyValue in folders)
            {
                if (testFolder.ContainsKey(keyValue.Key))
                {
                    testFolder[keyValue.Key] = folders[keyValue.Key];
                }
                else
                {
                    testFolder.Add(keyValue.Key, folders[keyValue.Key]);
                }
            }
        }
        /// <summary>
        /// Returns files and folders grouped by parent content link. On a snapshot hit the stored
        /// dictionaries are returned as they are, without calling SharePoint. On a miss the entry
        /// point is rebuilt from the selected list views. Any other link is rebuilt from wrappers
        /// already in the shared map: one group for the link itself and one for each of its child
        /// folders. A completed result is snapshotted under the link string, and the snapshot's
        /// update callback reloads it on expiry.
        /// </summary>
        private void GetFilesAndFoldersBelongToContent(ContentReference parentLink,
            out Dictionary<string, List<IModelWrapper>> fileDictionary, out Dictionary<string, List<IModelWrapper>> folderDictionary,
            bool ignoreCache = false)
        {
            _logger.Information("GetFilesAndFoldersBelongToContent - parentLink: {0}.", parentLink);
            var contentLink = parentLink.ToString();
            if (!ignoreCache)
            {
                var cachedData = GetCachedItem(contentLink) as DataMapping;
                if (cachedData != null)
                {
                    _logger.Information("Found mapping in cache, return.");
                    fileDictionary = cachedData.Files;
                    folderDictionary = cachedData.Folders;
                    return;
                }
            }
            fileDictionary = new Dictionary<string, List<IModelWrapper>>();
            folderDictionary = new Dictionary<string, List<IModelWrapper>>();
            _logger.Information("Not found mapping in cache, try to get items from SharePoint.");

            // Only the entry point is loaded from list metadata; every other link depends on
            // wrappers that an earlier load put in Folders.
            if (parentLink.Equals(EntryPoint))
            {
                var supportLists = GetSupportedMediaLists(true);
                // Keys whose list and view ids cannot be read, or whose list is not among the
                // supported lists, are skipped.
                var selectedListWithViewIds = supportLists.GetSelectedListViewIds();
                foreach (var x in selectedListWithViewIds)
                {
                    lock (_lockObject)
                    {
                        var idListAndView = x.Key.GetListAndViewIds();
                        if (idListAndView == null)
                        {
                            continue;
                        }
                        var selectedList = supportLists.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[0])));
                        if (selectedList == null)
                        {
                            continue;
                        }
                        var selectedView = selectedList.Views.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[1])));
                        AddRootFilesAndFolders(selectedList, selectedView, ref fileDictionary, ref folderDictionary);
                    }
                }
            }
            else
            {
                foreach (var item in Folders)
                {
                    var v = item.Value;
                    // Finds the wrapper for parentLink itself among all folder groups; that
                    // folder's items become the group keyed by parentLink.
                    var modelList = v.FirstOrDefault(f => f.ContentLink.Equals(parentLink));
                    if (modelList != null && modelList.ListItem != null)
                    {
                        SyncWithCachedViewQuery(modelList.View);
                        AddItems(modelList.List, modelList.View, modelList.ListItem.Folder, parentLink.ToString(), ref fileDictionary, ref folderDictionary);
                        break;
                    }
                }
                // If the link has no child-folder group, the method returns here with whatever the
                // first loop gathered and writes no snapshot, so the next call loads from
                // SharePoint again.
                if (!Folders.ContainsKey(contentLink))
                {
                    return;
                }
                // Each child folder gets its own group keyed by its own content link, so one load
                // also fills the level below the link.
                foreach (var model in Folders[contentLink])
                {
                    SyncWithCachedViewQuery(model.View);
                    AddItems(model.List, model.View, model.ListItem.Folder, model.ContentLink.ToString(), ref fileDictionary, ref folderDictionary);
                }
            }
            _logger.Information("Add mapping into cache for contentLink: {0}.", parentLink);
            AddToCache(contentLink, new DataMapping { Files = fileDictionary, Folders = folderDictionary });
        }
        /// <summary>
        /// Adds a root folder wrapper for one list view under the entry point and loads the root
        /// folder's items under that wrapper's link. It then compares against the view's previous
        /// load time: an item deleted or modified since then, or a changed view query, clears the
        /// CMS children cache of the root link. The new load time and current query are stored
        /// afterwards and become the baseline for the next comparison.
        /// </summary>
        private void AddRootFilesAndFolders(SPList selectedList, SPListView selectedView,
            ref Dictionary<string, List<IModelWrapper>> fileDictionary, ref Dictionary<string, List<IModelWrapper>> folderDictionary)
        {
            var parentFolder = selectedList.RootFolder;
            var rootFolderContentLink = AddRootFolder(selectedList, selectedView, folderDictionary);
            AddItems(selectedList, selectedView, parentFolder, rootFolderContentLink.ToString(), ref fileDictionary, ref folderDictionary);

            string viewCacheKey;
            string currentViewQueryCacheKey = GetViewQueryCacheKey(selectedView, out viewCacheKey);
            DateTime ticketsViewQueryLastChangedTime = GetLastTimeLoaded(viewCacheKey);
            // MinValue means the view was never loaded or its stamp expired; then nothing is
            // compared and no cache is cleared.
            if (ticketsViewQueryLastChangedTime > DateTime.MinValue)
            {
                // Runs before the new query text is stored below, so it compares against the query
                // from the previous load.
                bool isViewQueryChanged = IsViewQueryChanged(selectedView, currentViewQueryCacheKey);
                if (isViewQueryChanged)
                {
                    //Remember the last viewquery changedtime to remove item cache
                    AddToCache(GetViewQueryTimeChangedCacheKey(viewCacheKey), DateTime.Now, GetAbsExpirePolicy(_numberMultiplyCacheTime));
                }

                // Example: last load at 10:00 and an item modified at 10:05 clears the children
                // cache; with no later changes and an unchanged query the cache is kept.
                if (selectedList.LastItemDeletedDate > ticketsViewQueryLastChangedTime || selectedList.LastItemModifiedDate > ticketsViewQueryLastChangedTime || isViewQueryChanged)
                {
                    RemoveChildrenCache(rootFolderContentLink);
                }
            }
            // Stamp and query live ExpirationTime times seven minutes, longer than the snapshot
            // built from them.
            AddToCache(viewCacheKey, DateTime.Now, GetAbsExpirePolicy(_numberMultiplyCacheTime));
            AddToCache(currentViewQueryCacheKey, selectedView.ListViewXml, GetAbsExpirePolicy(_numberMultiplyCacheTime));
        }
        /// <summary>
        /// The wrapper is built from the list and view alone, with no list item, and is grouped
        /// under the entry point; its page common cache is cleared on every root load.
        /// </summary>
        private ContentReference AddRootFolder(SPList selectedList, SPListView selectedView, Dictionary<string, List<IModelWrapper>> folderDictionary)
        {
            var modelWrapper = new ModelWrapper(selectedList, selectedView, null, false);
            AddModelWrapper(EntryPoint.ToString(), modelWrapper, ref folderDictionary);

            RemovePageCommonCache(modelWrapper.ContentLink);
            return modelWrapper.ContentLink;
        }
        /// <summary>
        /// Fetches the items of parentFolder through the given view and sorts them into file and
        /// folder groups under parentContentLink. Video set folders count as files: the first file
        /// inside them that has a list item is added in place of the folder. Items that are neither
        /// folder nor file are skipped.
        /// </summary>
        private void AddItems(SPList selectedList, SPListView selectedView, SPFolder parentFolder, string parentContentLink,
            ref Dictionary<string, List<IModelWrapper>> fileDictionary, ref Dictionary<string, List<IModelWrapper>> folderDictionary)
        {
            var items = SharePointHelper.SPServicesHub.SPListsViewsService.GetItems(selectedList, selectedView, parentFolder);
            var itemsGetEnumerator = items.GetEnumerator();
            // Add throws ArgumentException when the key already exists, so each parent link can be
            // loaded only once per pair of dictionaries; a parent with no items still gets empty
            // groups, and AddToMapping later drops the empty file group.
            fileDictionary.Add(parentContentLink, new List<IModelWrapper>());
            folderDictionary.Add(parentContentLink, new List<IModelWrapper>());
            while (itemsGetEnumerator.MoveNext())
            {
                var item = itemsGetEnumerator.Current;
                if (item.Folder != null)
                {
                    //In case of .../Videos/... is Asset Library, if page is one directory behind root(serverRelNweUrl: inside Videos) directory, that page will show file only.
                    if (item.VideoSetShowDownloadLink != null || item.VideoSetShowEmbedLink != null)
                    {
                        var files = SharePointHelper.SPServicesHub.SPFilesFoldersService.GetFiles(item.Folder);
                        var file = files.FirstOrDefault(f => f.ListItem != null);
                        if (file != null)
                        {
                            AddFile(file.ListItem, selectedList, selectedView, parentContentLink, ref fileDictionary);
                        }
                    }
                    else
                    {
                        //Need set parentFolder for SPFolder
                        item.Folder.ParentFolder = parentFolder;
                        AddFolder(item, selectedList, selectedView, parentContentLink, ref folderDictionary);
                    }
                }
                else if (item.File != null)
                {
                    AddFile(item, selectedList, selectedView, parentContentLink, ref fileDictionary);
                }
            }

            // AddFolder and AddFile read this same key before the stamp below is renewed, so they
            // compare item times against this parent's previous load.
            var timeCacheKey = string.Concat(MainCacheKeyPart, parentContentLink);
            //Check viewrelated link to child directory
            var lastTimeLoaded = GetLastTimeLoaded(timeCacheKey);
            // The key built here equals
            // GetViewQueryTimeChangedCacheKey(GetViewCacheKey(selectedView)); a query change
            // recorded after this parent's last load, or while the parent has no stamp, clears its
            // children cache.
            if (GetLastTimeLoaded(GetViewQueryTimeChangedCacheKey(string.Concat(MainCacheKeyPart, selectedView.Id))) > lastTimeLoaded)
            {
                RemoveChildrenCache(ContentReference.Parse(parentContentLink));
            }

            // Renewed after every item has been checked, so it marks the end of this load.
            AddToCache(timeCacheKey, DateTime.Now, GetAbsExpirePolicy(_numberMultiplyCacheTime));
        }
        /// <summary>
        /// Adds a folder wrapper to the parent's group. If the parent was loaded before, the
        /// folder's page common cache is cleared when the folder changed since that load. A
        /// TimeLastModified at or below MinValue is treated as not loaded and is fetched from
        /// SharePoint first.
        /// </summary>
        private void AddFolder(SPListItem itemFolder, SPList selectedList, SPListView selectedView, string parentContentLink,
            ref Dictionary<string, List<IModelWrapper>> folderDictionary)
        {
            var modelWrapper = new ModelWrapper(selectedList, selectedView, itemFolder);
            AddModelWrapper(parentContentLink, modelWrapper, ref folderDictionary);

            var timeCacheKey = string.Concat(MainCacheKeyPart, parentContentLink);
            var lastTimeLoaded = GetLastTimeLoaded(timeCacheKey);
            if (lastTimeLoaded > DateTime.MinValue)
            {
                lock (_lockObject)
                {
                    if (itemFolder.Folder.TimeLastModified <= DateTime.MinValue)
                    {
                        SharePointHelper.SPServicesHub.SPFilesFoldersService.LoadFolderProperties(itemFolder.Folder);
                    }

                    //Remove cache if folder is newer than last time loaded
                    if (itemFolder.Folder.TimeLastModified > lastTimeLoaded)
                    {
                        RemovePageCommonCache(modelWrapper.ContentLink);
                    }
                }
            }
        }
        /// <summary>
        /// Adds a file wrapper to the parent's group and compares the file's times with the
        /// parent's last load. Example with a 10:00 load: a file created at 9:00 and modified at
        /// 10:05 clears both the parent's children cache and the file's page cache, while a file
        /// created at 10:03 clears only the children cache.
        /// </summary>
        private void AddFile(SPListItem itemFile, SPList selectedList, SPListView selectedView, string parentContentLink,
            ref Dictionary<string, List<IModelWrapper>> fileDictionary)
        {
            var file = itemFile.File;
            var modelWrapper = new ModelWrapper(selectedList, selectedView, itemFile, true);
            AddModelWrapper(parentContentLink, modelWrapper, ref fileDictionary);

            var timeCacheKey = string.Concat(MainCacheKeyPart, parentContentLink);
            var cacheItem = GetCachedItem(timeCacheKey);
            if (cacheItem != null)
            {
                // The cast relies on this key holding only DateTime values, which AddItems writes
                // with DateTime.Now.
                var lastTimeLoaded = (DateTime)cacheItem;
                if (file.TimeCreated > lastTimeLoaded || file.TimeLastModified > lastTimeLoaded)
                {
                    RemoveChildrenCache(new ContentReference(parentContentLink));
                    //New item is file and file isn't changed content -> Don't remove page cache
                    if(file.TimeCreated < lastTimeLoaded)
                    {
                        RemovePageCommonCache(modelWrapper.ContentLink);
                    }
                }
            }
        }
        /// <summary>
        /// Creates the group on first use and appends without checking for duplicates, so the same
        /// item added twice yields two wrappers.
        /// </summary>
        private void AddModelWrapper(string groupKey, IModelWrapper modelWrapper, ref Dictionary<string, List<IModelWrapper>> dictionary)
        {
            if (!dictionary.ContainsKey(groupKey))
            {
                dictionary.Add(groupKey, new List<IModelWrapper>());
            }
            dictionary[groupKey].Add(modelWrapper);
        }
        /// <summary>
        /// Returns the cached lists when there are any; refresh, or an empty cache, makes it fetch
        /// from SharePoint.
        /// </summary>
        private IEnumerable<SPList> GetSupportedMediaLists(bool refresh)
        {
            _logger.Information("GetSupportedMediaLists, refresh: {0}.", refresh);
            if (refresh)
            {
                return GetAndCacheMediaLists();
            }
            var cachedData = GetCachedItem(_supportMediaListCacheKey) as IEnumerable<SPList>;
            if (cachedData == null)
            {
                cachedData = GetAndCacheMediaLists();
            }
            return cachedData;
        }
        private IEnumerable<SPList> GetAndCacheMediaLists()
        {
            _logger.Information("Get supported media lists from SharePoint.");
            var mediaLists = SharePointHelper.SPServicesHub.SPListsViewsService.GetLists(SPListHelper.IncludeAllMediaLists);
            // Null or empty results are returned but not cached, so the next cached read asks
            // SharePoint again.
            if (mediaLists != null && mediaLists.Count() > 0)
            {
                _logger.Information("Add media lists into cache, cache key: {0} - items count: {1}.", _supportMediaListCacheKey, mediaLists.Count());
                // Stored under the callback policy, but the callback reloads only keys that parse
                // as a content reference.
                AddToCache(_supportMediaListCacheKey, mediaLists);
            }
            return mediaLists;
        }

        /// <summary>
        /// Default policy: the entry expires ExpirationTime minutes from now and
        /// CachedItemUpdateCallback runs before it is removed; used for snapshots and media lists.
        /// </summary>
        private void AddToCache(string cacheKey, object cacheItem)
        {
            AddToCache(cacheKey, cacheItem, GetAbsExpireUpdateCallbackPolicy());
        }
        private void AddToCache(string cacheKey, object cacheItem, CacheItemPolicy cacheItemPolicy)
        {
            _logger.Debug("Now = '{0}' adding to cache key = '{1}', minutes = '{2}'.", DateTime.Now, cacheKey, cacheItemPolicy.AbsoluteExpiration.Minute);
            // Set replaces any existing entry along with its policy.
            _cache.Set(cacheKey, cacheItem, cacheItemPolicy);
        }
        private object GetCachedItem(string cacheKey)
        {
            _logger.Debug("Get item from cache with key = '{0}'.", cacheKey);
            // Returns null when the key is absent or has expired.
            return _cache[cacheKey];
        }
        private void RemoveCachedItem(string cacheKey)
        {
            _logger.Debug("Remove cache for key = '{0}'.", cacheKey);
            if (_cache.Contains(cacheKey))
            {
                _cache.Remove(cacheKey);
            }
        }
        /// <summary>
        /// MemoryCache calls this before an entry with the callback policy leaves the cache. A
        /// reload runs only when a snapshot expired and its key parses as a content reference;
        /// other removals are only logged. UpdatedCacheItem is not set, so the expired entry still
        /// leaves the cache.
        /// </summary>
        private void CachedItemUpdateCallback(CacheEntryUpdateArguments arguments)
        {
            _logger.Debug("CacheEntryUpdate for key = '{0}' at '{1}'.", arguments.Key, DateTime.Now);
            ContentReference contentLink;
            if (arguments.RemovedReason == CacheEntryRemovedReason.Expired
                && ContentReference.TryParse(arguments.Key, out contentLink))
            {
                // Mono's cache calls this while it holds its own lock, and BuildMapping writes to the cache
                // while it holds _lockObject; so the refresh runs on a worker thread, and
                // GetFilesAndFoldersBelongToContent caches the refreshed entry in place of the expired one.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        lock (_lockObject)
                        {
                            Dictionary<string, List<IModelWrapper>> fileDictionary, folderDictionary;
                            // ignoreCache is true because the entry being refreshed may still be readable
                            // while the update runs. Reading it would return the stale mapping.
                            GetFilesAndFoldersBelongToContent(contentLink, out fileDictionary, out folderDictionary, true);
                            AddToMapping(fileDictionary, folderDictionary);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed; an unhandled exception on a thread-pool
                        // thread would end the process.
                        _logger.Error("Error while refreshing the mapping of key = '{0}': {1}", arguments.Key, ex);
                    }
                });
            }
            _logger.Debug("CacheEntryUpdate done key = '{0}' at '{1}'.", arguments.Key, DateTime.Now);
        }
        /// <summary>
        /// Removes the CMS cache entry that lists the children of contentLink, so the next children
        /// query goes back to the content provider; null or empty links are ignored.
        /// </summary>
        private void RemoveChildrenCache(ContentReference contentLink)
        {
            if(ContentReference.IsNullOrEmpty(contentLink))
            {
                return;
            }
            var cacheKey = DataFactoryCache.ChildrenCacheKey(contentLink);
            CacheManager.Remove(cacheKey);
        }
        /// <summary>
        /// Removes the CMS cache entry for the content itself, so it is read again on next access;
        /// null or empty links are ignored.
        /// </summary>
        private void RemovePageCommonCache(ContentReference contentLink)
        {
            if (ContentReference.IsNullOrEmpty(contentLink))
            {
                return;
            }
            var cacheKey = DataFactoryCache.PageCommonCacheKey(contentLink);
            CacheManager.Remove(cacheKey);
        }

        /// <summary>
        /// Returns the live map object from CacheManager, creating and inserting an empty one when
        /// it is missing. If the entry is evicted, the map starts empty and is refilled only by
        /// later loads. Callers change the returned instance, and each of them does so under
        /// _lockObject.
        /// </summary>
        private DataMapping GetDataMapping()
        {
            var mapping = CacheManager.Get(_dataMappingCacheKey) as DataMapping;
            if (mapping == null)
            {
                mapping = new DataMapping();
                CacheManager.Insert(_dataMappingCacheKey, mapping);
            }
            return mapping;
        }
        private CacheItemPolicy GetAbsExpirePolicy(int multiplyNumber)
        {
            // Example: ExpirationTime 10 and multiplier 7 expire the entry 70 minutes from now; no
            // update callback is attached.
            return new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddMinutes(_currentSettings.ExpirationTime * multiplyNumber) };
        }
        private CacheItemPolicy GetAbsExpireUpdateCallbackPolicy()
        {
            return new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddMinutes(_currentSettings.ExpirationTime), UpdateCallback = new CacheEntryUpdateCallback(CachedItemUpdateCallback) };
        }
        /// <summary>
        /// Having no stored query counts as unchanged, so a first load or an expired query entry
        /// never reports a change; otherwise the XML is compared ignoring case.
        /// </summary>
        private bool IsViewQueryChanged(SPListView currentView, string viewQueryCacheKey)
        {
            var viewQueryCache = GetCachedItem(viewQueryCacheKey) as string;
            if (string.IsNullOrEmpty(viewQueryCache))
            {
                return false;
            }
            return !viewQueryCache.Equals(currentView.ListViewXml, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// When the two differ, replaces the view's ListViewXml with the query text last stored by
        /// a root load, so child folders are read with the same query as their root; nothing
        /// changes if no query is stored.
        /// </summary>
        private void SyncWithCachedViewQuery(SPListView currentView)
        {
            lock (_lockObject)
            {
                var currentViewQueryCacheKey = GetViewQueryCacheKey(currentView);
                var viewQueryTicketCache = GetCachedItem(currentViewQueryCacheKey) as string;
                if (!string.IsNullOrEmpty(viewQueryTicketCache)
                         && !viewQueryTicketCache.Equals(currentView.ListViewXml, StringComparison.OrdinalIgnoreCase))
                {
                    currentView.ListViewXml = viewQueryTicketCache;
                    _logger.Debug("View '{0}' query was changed and has been sync.", currentView.Id);
                }
            }
        }
        /// <summary>
        /// MinValue stands for never loaded or expired, and every caller treats it as having no
        /// baseline.
        /// </summary>
        private DateTime GetLastTimeLoaded(string timeCacheKey)
        {
            var cachedItem = GetCachedItem(timeCacheKey);
            if (cachedItem != null)
            {
                return (DateTime)cachedItem;
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Disposing drops every snapshot, stamp and stored query at once; the finally block
        /// assigns a new cache even if disposal throws, so later calls do not reach a disposed
        /// cache.
        /// </summary>
        private void ResetCache()
        {
            try
            {
                if (_cache != null)
                {
                    _logger.Debug("Dispose '{0}' memory cache.", _cache.Name);
                    _cache.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while dispose cache: {0}", ex);
            }
            finally
            {
                _cache = new MemoryCache(CacheName);
                _logger.Debug("Recreate '{0}' memory cache.", _cache.Name);
            }
        }

        /// <summary>
        /// For a view with Id G the key helpers give SharePointCache_G for the load stamp,
        /// SharePointCache_G_ViewQuery for the query text and
        /// SharePointCache_G_ViewQueryChangedTime for the change time.
        /// </summary>
        private string GetViewQueryTimeChangedCacheKey(string viewCacheKey)
        { 
            return string.Concat(viewCacheKey, "_ViewQueryChangedTime");
        }
        private string GetViewQueryCacheKey(SPListView currentView)
        {
            string viewCacheKey;
            return GetViewQueryCacheKey(currentView, out viewCacheKey);
        }
        /// <summary>
        /// Returns the query key and also hands back the view's base key, which
        /// AddRootFilesAndFolders uses for the load stamp.
        /// </summary>
        private string GetViewQueryCacheKey(SPListView currentView, out string viewCacheKey)
        {
            viewCacheKey = GetViewCacheKey(currentView);
            return string.Concat(viewCacheKey, "_ViewQuery");
        }
        private static string GetViewCacheKey(SPListView currentView)
        {
            return string.Concat(MainCacheKeyPart, currentView.Id);
        }
    }
}
