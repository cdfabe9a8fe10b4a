/*
 * Mirrors selected SharePoint list views into the CMS by emitting add, update and delete messages
 * instead of editing content directly. BeginProcessing saves the lists in static fields and starts
 * a background thread that runs process. For each selected view, process creates a root folder
 * item, pages through the view's items, sends folders to AddOrUpdateFolder and other items to
 * AddOrUpdateItem, and then prunes CMS folders the run did not see. After all views it queues
 * deletes for SharePoint-backed CMS items whose GUID was not returned. Thread, inputs and result
 * are static and shared by all instances under one lock, while the item collections belong to the
 * instance that runs the thread. IsRunning and GetQueCount read the in-memory queue named
 * "sharepointmod".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using EPiServer.ConnectForSharePoint.SPServices;
using System.Diagnostics.CodeAnalysis;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    public class SharePointMessageHelper : ISharePointMessageHelper
    {
        private ILogger                                  _logger;
        private ISharePointHelper                        _helper;
        private ISharePointProcessorHelper               _processorHelper;
        private IContentProviderHelper                   _contentProviderHelper;
        private ISharePointSettingsHelper                _settingsHelper;
        private IMessageEmitterFactory                   _emitterFactory;
        private IServiceLocator                          _serviceLocator;
        /// <summary>
        /// CMS content whose type implements ISharePointItem and whose SharePoint GUID is
        /// non-empty, loaded at the start of process and matched against SharePoint items by GUID.
        /// </summary>
        internal IEnumerable<IContent>                   _SPItemsInCMs;
        /// <summary>
        /// Folders seen in the current view, root item first; cleared for each view and searched by
        /// server-relative URL to find an item's parent.
        /// </summary>
        internal IList<SPListItem>                       _SPFolders = new List<SPListItem>();
        /// <summary>
        /// Non-folder items of the current view; appended to _AllSPItems once the view's paging
        /// ends.
        /// </summary>
        internal IList<SPListItem>                       _SPItems = new List<SPListItem>();
        /// <summary>
        /// Items gathered across every view in a run; DeleteDocumentsAndItems treats any CMS item
        /// missing from here as deleted in SharePoint.
        /// </summary>
        internal List<SPListItem>                        _AllSPItems = new List<SPListItem>();
        /// <summary>
        /// When false, the items collected by process stay in _AllSPItems after it returns.
        /// </summary>
        internal bool                                    _clearAllSPItemsWhenDone = true;
        internal IFilesFoldersService                    _fileFolderService;
        /// <summary>
        /// Static so one lock covers the shared thread for every instance; guards starting the
        /// thread and the IsRunning check.
        /// </summary>
        private static object                            _lock = new object();
        internal static Thread                           _processingThread;
        internal static string                           _listids;
        internal static IEnumerable<SPList>              _splists;
        /// <summary>
        /// Reset to true when a run starts and set to false only when process catches an exception;
        /// _processingException then holds that exception.
        /// </summary>
        public  static bool                              _processingResult = true;
        public  static Exception                         _processingException;

        /// <summary>
        /// Builds concrete collaborators directly and takes the file and folder service from the
        /// SharePoint services hub.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public SharePointMessageHelper()
        {
            _logger = LogManager.GetLogger();
            _helper = new SharePointHelper();
            _contentProviderHelper = new ContentProviderHelper();
            _settingsHelper = new SharePointSettingsHelper();
            _emitterFactory = new SharePointMessageEmitterFactory();
            _serviceLocator = ServiceLocator.Current;
            _processorHelper = new SharePointProcessorHelper();
            _fileFolderService = SharePointHelper.SPServicesHub.SPFilesFoldersService;
        }

        /// <summary>
        /// Besides the injected services, the locator must also resolve ISharePointProcessorHelper
        /// and IFilesFoldersService.
        /// </summary>
        internal SharePointMessageHelper(ILogger logger, ISharePointHelper helper, IContentProviderHelper contentHelper, ISharePointSettingsHelper settings, 
            IMessageEmitterFactory emitter, IServiceLocator serviceLocator)
        {
            _logger = logger;
            _helper = helper;
            _contentProviderHelper = contentHelper;
            _settingsHelper = settings;
            _emitterFactory = emitter;
            _serviceLocator = serviceLocator;
            _processorHelper = _serviceLocator.GetInstance<ISharePointProcessorHelper>();
            _fileFolderService = _serviceLocator.GetInstance<IFilesFoldersService>();             
        }

        public void BeginProcessing(string listids, IEnumerable<SPList> splists)
        {
            // Only one run at a time: a call made while the thread is alive is ignored, and its
            // list ids and lists are dropped. The lock keeps two calls from both starting one.
            lock (_lock)
            {
                if (_processingThread == null || !_processingThread.IsAlive)
                {
                     _listids = listids;
                     _splists = splists;

                    // The thread runs process on this instance, so this instance's collections and
                    // services are the ones used for the run.
                    _processingThread = new Thread(new ThreadStart(process));
                    // Cleared before Start so a failure from an earlier run is not reported for
                    // this one.
                    _processingResult = true;
                    _processingException = null;
                    _processingThread.Start();
                }
            }
        }

        public static bool IsRunning()
        {
            // Starts as true and becomes false only under the lock when the check below passes.
            bool isRunning = true;

            lock (_lock)
            {

                InMemoryQueueStore storeItemStore = new InMemoryQueueStore(AppDomain.CurrentDomain); 
                BlockingCollection<object> dataQueue = storeItemStore.Get("sharepointmod");

                // A run counts as active while the thread is alive or while queued messages
                // remain. If no thread was ever started, the result is false even when the queue
                // holds messages.
                if (_processingThread == null || (!_processingThread.IsAlive && dataQueue.Count() == 0))
                {
                    isRunning = false;
                }
            }

            return isRunning;
        }
      
        public static int GetQueCount()
        {
            int count = 0;
            InMemoryQueueStore storeItemStore = new InMemoryQueueStore(AppDomain.CurrentDomain);
            BlockingCollection<object> dataQueue = storeItemStore.Get("sharepointmod");

            // Returns 0 for an empty queue, otherwise the collection's current count.
            if (dataQueue.Count() > 0)
            {              
                count = dataQueue.Count;
            }

            return count;
        }

        public void process()
        {
            try
            {
                // Each key names a selected list view; GetListAndViewIds splits it into the list
                // id at index 0 and the view id at index 1.
                IEnumerable<KeyValuePair<string, string>> kvp = _helper.GetSelectedListViewIds(_splists);            
                _SPItemsInCMs = FindSharePointItems();

                _logger.Information("Starting Sharepoint processing.");
                _logger.Information("Current SP item count in CMS: " + _SPItemsInCMs.Count());
                _logger.Information("Current SP folders in CMS: " + new FolderData().GetFolders().Count());

                // Emptied before the first view so items from an earlier run on this instance do
                // not count as present.
                _AllSPItems.Clear();
                foreach (KeyValuePair<string, string> kv in kvp)
                {
                    // This list will house the retrieved and deserialized Sharepoint Items.
                    _SPFolders.Clear();
                    // Reset for each view so parent lookup and folder pruning see only this view's
                    // folders.
                    _SPItems.Clear();
                    string[] idListAndView = _helper.GetListAndViewIds(kv.Key);

                    // retrieve a selected Sharepoint List.
                    SPList selectedList = _splists.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[0])));
                    _processorHelper.GetMetaData(selectedList, true);

                    // retrieve a selected list view.
                    SPListView selectedView = selectedList.Views.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[1])));

                    // The root item carries the list id as its GUID, so AddOrUpdateFolder finds
                    // the folder made for this list on earlier runs. cr is non-null only when that
                    // folder already exists in the CMS.
                    SPListItem parentSPItem = CreateParentSPListItem(selectedList, selectedView);
                    ContentReference cr = AddOrUpdateFolder(parentSPItem);                  
                    _SPFolders.Add(parentSPItem);

                    _logger.Information("- Processing SharePoint list: " + selectedList.Title + " ItemCount(including folders): " + selectedList.ItemCount);
                    // GetPagedItems returns the first page and sets position to a token for the
                    // next page; the loop below runs until the token is empty.
                    string position = "";
                    processItemList(selectedList, selectedView, parentSPItem,                       
                        _helper.GetPagedItems(selectedList, selectedView, parentSPItem.Folder, out position), selectedView.Scope);

                    while (!string.IsNullOrEmpty(position))
                    {
                        _logger.Information("- items : " + _SPItems.Count() +  " folders : " + _SPFolders.Count() );

                        processItemList(selectedList, selectedView, parentSPItem,
                            _helper.GetNextPagedItems(selectedList, position, out position), selectedView.Scope);

                    }

                    _logger.Information("- items : " + _SPItems.Count() + " folders : " + _SPFolders.Count());

                    //clean out any created folder that wasn't found in Sharepoint
                    if (cr != null)
                    {
                        // Pruning runs only when the root folder already existed. It first queues
                        // deletes for direct children with no folder record, then recursively
                        // deletes recorded folders whose GUID is not among the folders seen in
                        // this view.
                        RemoveUserAddedFolders(cr);
                        RemoveSharePointAddedFolders(cr, _SPFolders);
                    }

                    // Only non-folder items are added, so DeleteDocumentsAndItems compares CMS
                    // items against SharePoint items of every view.
                    _AllSPItems.AddRange(_SPItems);
                }

                //clean out all sharepoint items that were deleted in the list
                DeleteDocumentsAndItems(_SPItemsInCMs, _AllSPItems);

            }
            catch (Exception ex)
            {
                // An exception ends the run: the remaining views and the deletion pass are
                // skipped, and the failure is kept in the static result fields.
                _logger.Error("Error running update thread.", ex);
                _processingResult = false;
                _processingException = ex;
            }
            // Logged whether the run succeeded or failed.
            _logger.Information(GetQueCount() + " Items in the queue.");

            if(_clearAllSPItemsWhenDone)
            {
                _AllSPItems.Clear();
            }
        }

        internal void processItemList(SPList list, SPListView view, SPListItem rootFolder, IEnumerable<SPListItem> items, int scope)
        {
            _logger.Information("-- Processing batch: " + items.Count());

            foreach (SPListItem item in items)
            {
                // Each item starts with entryPointId -1 and the root folder as its parent; the
                // root stays the parent when no matching folder is found below.
                item.entryPointId = -1;
                item.ParentFolderSharePointGuid = rootFolder.GUID;
                item.selectedView = view;

                // if the file is not a folder it will not have a folder location
                // folder will not have a parent reference recorded in the CMS.
                // The process must record the this folder's parent
                if (item.Folder != null && scope == 0)
                {

                    // The parent's server-relative URL is compared against folders already
                    // gathered in this view, including earlier pages.
                    SPFolder parent = _fileFolderService.LoadParentFolder(item.Folder);
                    // traverse the _SPFolders collection to find a folder with a 
                    // matching guid.  The sharepoint guid is a property of a retreived 
                    // Sharepoint Folder.
                    SPListItem lastspfolder = _SPFolders.FirstOrDefault(x => x.Folder.ServerRelativeUrl == parent.ServerRelativeUrl);

                    // once a parent is found then the ParentFolderSharePointGuid property is
                    // set to the sharepoint guid of parent
                    if (lastspfolder != null)
                    {
                        item.ParentFolderSharePointGuid = lastspfolder.GUID;
                    }

                    // The parent GUID is set before the folder is queued.
                    AddOrUpdateFolder(item);

                    // Registered so that later items on this or later pages can find it as a
                    // parent. A child that arrives before its parent keeps the root as parent.
                    _SPFolders.Add(item);

                } else if (item.File != null)
                {
                    // Cuts "/name" off the end of the file URL. For example, "/sites/a/Docs/x.pdf"
                    // with name "x.pdf" gives "/sites/a/Docs".
                    string tempLocation = item.File.ServerRelativeUrl.Remove(item.File.ServerRelativeUrl.LastIndexOf('/'));
                    // Parent lookup for a file compares its containing folder URL with gathered
                    // folders, in the same way as the folder branch.
                    SPListItem lastspfolder = _SPFolders.FirstOrDefault(x => x.Folder.ServerRelativeUrl == tempLocation);

                    // once a parent is found then the ParentFolderSharePointGuid property is
                    // set to the sharepoint guid of parent
                    if (lastspfolder != null)
                    {
                        item.ParentFolderSharePointGuid = lastspfolder.GUID;
                    }

                    AddOrUpdateItem(item, _SPItemsInCMs);

                    _SPItems.Add(item);
                } else
                {
                    // Reached by list items with neither file nor folder, and by folders when the
                    // view scope is not 0. AddOrUpdateItem emits nothing for a folder, but the
                    // folder is still added to _SPItems.
                    AddOrUpdateItem(item, _SPItemsInCMs);
                    _SPItems.Add(item);
                }
            }
        }

        /// <summary>
        /// For each SharePoint-backed CMS item, scans every collected SharePoint item for the same
        /// GUID. Items with no match are queued for deletion according to their type.
        /// </summary>
        private void DeleteDocumentsAndItems(IEnumerable<IContent> cmsListItems, IEnumerable<SPListItem> sharepointListItems)
        {
            foreach(IContent cmsListItem in cmsListItems)
            {
                if (cmsListItem is ISharePointItem)
                {
                    ISharePointItem item = cmsListItem as ISharePointItem;
                    Boolean guidFound = false;
                    foreach (SPListItem item2 in sharepointListItems)
                    {
                        // new Guid throws FormatException on a malformed stored value;
                        // FindSharePointItems has already dropped empty ones.
                        if (item2.GUID == new Guid(item.SharePointGUID))
                        {
                            guidFound = true;
                            break;
                        }
                    }

                    if (!guidFound)
                    {
                        // Only ListItem and File types get a delete message; other item types are
                        // left as they are.
                        if (item.Type == SharePointItemType.ListItem)
                        {
                            _emitterFactory.Create().Emit(new SharePointListItemDeleteMessage
                            {
                                Item = new SPListItem
                                {
                                    File = new SPFile{Name = cmsListItem.Name},
                                    ContentLink = cmsListItem.ContentLink,
                                    GUID = new Guid(item.SharePointGUID)
                                }
                            });
                        }
                        else if (item.Type == SharePointItemType.File)
                        {
                            _emitterFactory.Create().Emit(new SharePointContentDeleteMessage
                            {
                                Item = new SPListItem
                                {
                                    File = new SPFile { Name = cmsListItem.Name },
                                    ContentLink = cmsListItem.ContentLink,
                                    GUID = new Guid(item.SharePointGUID)
                                }
                            });
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Depth-first: the children of each folder are handled before the folder itself. Only
        /// folders with a folder record are considered; folders without one are left to
        /// RemoveUserAddedFolders.
        /// </summary>
        private void RemoveSharePointAddedFolders(ContentReference folderRef, IEnumerable<SPListItem> sharepointListItems)
        {
            IContentRepository repo = _serviceLocator.GetInstance<IContentRepository>();

            FolderData fd = new FolderData();
            IEnumerable<ContentFolder> cFolders = repo.GetChildren<ContentFolder>(folderRef);

            foreach (ContentFolder cFolder in cFolders)
            {
                RemoveSharePointAddedFolders(cFolder.ContentLink, sharepointListItems);

                bool deleteFolder = true;
                // A RefId of -1 means no folder record exists for this CMS folder.
                fd = fd.GetFolder(cFolder.ContentLink.ID);
                if (fd.RefId != -1)
                {
                    foreach (SPListItem spfolder in sharepointListItems)
                    {
                        // A match keeps the folder and records the CMS parent's ID as the
                        // SharePoint folder's entryPointId.
                        if (spfolder.Folder != null && spfolder.GUID == fd.FolderGuid)
                        {
                            deleteFolder = false;
                            spfolder.entryPointId = folderRef.ID;
                            break;
                        }
                    }

                    if (deleteFolder)
                    {
                        // The delete message identifies the folder by its recorded RefId and
                        // SharePoint GUID.
                        _emitterFactory.Create().Emit(new SharePointFolderDeleteMessage
                        {
                            Item = new SPListItem
                            {
                                entryPointId = fd.RefId,
                                GUID = fd.FolderGuid,
                                Folder = new SPFolder { Name = cFolder.Name }
                            }
                        });
                    }
                }
            }
        }

        internal void AddOrUpdateItem(SPListItem spItem, IEnumerable<IContent> cmsItems)
        {

            // The Sharepoint Metadata retrieval methods will also retrieve folders so
            // any item with a folder reference does not need to be processed.
            if (spItem.Folder == null)
            {

                // match the sharepoint item to its cms counterpart.
                foreach (IContent content in cmsItems)
                {
                    if (content is ISharePointItem)
                    {
                        ISharePointItem sicontent = content as ISharePointItem;

                        // Guid.ToString gives the lowercase hyphenated form and Equals is ordinal,
                        // so the stored string must be in that exact form to match. There is no
                        // break, so the last match wins.
                        if (spItem.GUID.ToString().Equals(sicontent.SharePointGUID))
                        {
                            spItem.ContentLink = content.ContentLink;
                        }
                    }
                }

                // A file with no CMS match is queued for add, otherwise for update. List items
                // follow the same rule with list-item messages, logged by title.
                if (spItem.File != null)
                {
                    if (spItem.ContentLink == null)
                    {
                        _logger.Debug("   queueing doc for add: " + spItem.File.Name);
                        _emitterFactory.Create().Emit(new SharePointContentAddMessage { Item = spItem });
                    }
                    else
                    {
                        _logger.Debug("   queueing doc item for update: " + spItem.File.Name);
                        _emitterFactory.Create().Emit(new SharePointContentUpdateMessage { Item = spItem });
                    }

                }
                else
                {
                    if (spItem.ContentLink == null)
                    {
                        _logger.Debug("   queueing list item for add: " + spItem.Title);
                        _emitterFactory.Create().Emit(new SharePointListItemAddMessage { Item = spItem });
                    }
                    else
                    {
                        _logger.Debug("   queueing list item for update: " + spItem.Title);
                        _emitterFactory.Create().Emit(new SharePointListItemUpdateMessage { Item = spItem });
                    }                 
                }
            }
        }

        /// <summary>
        /// Queues a root-folder delete for each selected view whose list id does not appear in
        /// listids. When listids is null, every selected view's root folder is queued.
        /// </summary>
        public void QueueRootFoldersForDelete(IEnumerable<SPList> splists, IEnumerable<string> listids = null)
        {
            IEnumerable<KeyValuePair<string, string>> kvp = _helper.GetSelectedListViewIds(splists);

            foreach (KeyValuePair<string, string> kv in kvp)
            {
                bool deleteItem = true;
                string[] idListAndView = _helper.GetListAndViewIds(kv.Key);

                SPList spList = splists.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[0])));
                SPListView spListView = spList.Views.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[1])));

                if (listids != null)
                {
                    foreach (string li in listids)
                    {
                        // Only the part before the first '~' is used, parsed as the list GUID;
                        // Guid.Parse throws on invalid text.
                        string[] temp = li.Split('~');
                        if (spList.Id == Guid.Parse(temp[0]))
                        {
                            deleteItem = false;
                            break;
                        }
                    }
                }

                if (deleteItem)
                {
                    // CreateParentSPListItem rebuilds the same root item that process queues,
                    // using the list id as its GUID.
                    _emitterFactory.Create().Emit(new SharePointFolderDeleteMessage { Item = CreateParentSPListItem(spList, spListView) });
                }
            }
        }

        private SPListItem CreateParentSPListItem(SPList selectedList, SPListView selectedView)
        {
            // For example, list "Documents" with view "All Items" gives the folder name "Documents
            // - All Items".
            string displayname = selectedList.Title + " - " + selectedView.Title;
            string url = selectedList.RootFolder;
            // The GUID is the list id, not the view id, so two views of the same list produce root
            // items with the same GUID.
            SPListItem parentSPItem = new SPListItem {
                GUID = selectedList.Id,
                entryPointId = _settingsHelper.GetEntryPoint().ID,
                Title = selectedView.Title,
                Folder = new SPFolder
                {
                    Name = displayname
                }
            };

            return parentSPItem;
        }

        /// <summary>
        /// Checks only the direct children of the given folder. Any child with no folder record is
        /// queued for deletion, identified by its parent's ID and its name rather than by a GUID.
        /// </summary>
        private void RemoveUserAddedFolders(ContentReference cf)
        {
            IContentRepository repo = _serviceLocator.GetInstance<IContentRepository>();

            IEnumerable<ContentFolder> cFolders = repo.GetChildren<ContentFolder>(cf);
            FolderData fd = new FolderData();
            foreach(ContentFolder cFolder in cFolders )
            {
                fd = fd.GetFolder(cFolder.ContentLink.ID);
                if(fd.RefId == -1)
                {
                    _emitterFactory.Create().Emit(new SharePointFolderDeleteMessage
                    {
                        Item = new SPListItem
                        {
                            entryPointId = cf.ID,
                            Folder = new SPFolder { Name = cFolder.Name }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Looks up the folder record by SharePoint GUID. If the record exists and its CMS folder
        /// loads, an update is queued and the folder link is returned. If the record points to a
        /// missing folder, the record is deleted and an add is queued. With no record, an add is
        /// queued. The method returns null whenever an add is queued.
        /// </summary>
        private ContentReference AddOrUpdateFolder(SPListItem item)
        {
            bool addFolder = true;
            ContentReference cr = null;

            FolderData fd = new FolderData();
            FolderData fd2 = fd.GetFolder(item.GUID);

            if(fd2.RefId != -1)
            {
                // check existence first                              
                IContentRepository _contentRepository = _serviceLocator.GetInstance<IContentRepository>();
                ContentFolder cf; 
                if (_contentRepository.TryGet(new ContentReference(fd2.RefId), out cf))
                {
                    _logger.Debug("   queueing folder for update: " + item.Folder.Name);
                    _emitterFactory.Create().Emit(new SharePointFolderUpdateMessage { Item = item });
                    addFolder = false;
                    cr = cf.ContentLink;
                }
                else
                {
                    FolderData.Delete(fd2);
                }               
            }

            if (addFolder)
            {
                _logger.Debug("   queueing folder for add: " + item.Folder.Name);
                _emitterFactory.Create().Emit(new SharePointFolderAddMessage { Item = item });

            }

            return cr;
        }

        /// <summary>
        /// Collects every content type whose model implements ISharePointItem and lists each type's
        /// usages as versionless references. It then loads those items with master-language
        /// fallback.
        /// </summary>
        private IEnumerable<IContent> FindSharePointItems()
        {
            IContentTypeRepository contentTypeRepository = _serviceLocator.GetInstance<IContentTypeRepository>();           
            List<ContentType> contentTypes = contentTypeRepository.List().Where(ctr => ctr.ModelType != null && typeof(ISharePointItem).IsAssignableFrom(ctr.ModelType)).ToList();

            List<ContentReference> drs = new List<ContentReference>();
            List<ContentReference> temp;
            foreach (var type in contentTypes)
            {
                // ToReferenceWithoutVersion with Distinct collapses several versions of one item
                // into a single reference for each type.
                temp = _serviceLocator.GetInstance<IContentModelUsage>().ListContentOfContentType(type).Select(x => x.ContentLink.ToReferenceWithoutVersion()).Distinct().ToList<ContentReference>();
                drs.AddRange(temp);
            }

            IContentRepository contentRepository = _serviceLocator.GetInstance<IContentRepository>();

                // Items with an empty SharePoint GUID or marked as deleted are dropped. Where is
                // deferred, so this filter is applied each time the result is enumerated.
                var spItems = 
                    contentRepository.GetItems(drs, new LoaderOptions
                    {
                        LanguageLoaderOption.FallbackWithMaster()
                    }).Where(r => !String.IsNullOrEmpty((r as ISharePointItem).SharePointGUID) && !r.IsDeleted);          
            return spItems;
        }
    }
}
