/*
 * Copies selected SharePoint lists into the CMS on a background thread. BeginProcessing starts a
 * single thread with static inputs. Process walks each selected list and view: it creates the root
 * folder, then pages through the items, creating folders and documents through
 * SharepointToCmsUtils and the message emitter factory. It then removes CMS folders and items that
 * SharePoint no longer has. IsRunning and Stop check and end the work through the thread state,
 * the emitter queue and a stop flag.
 */
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.SPServices;
using System;
using System.Web.Configuration;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Core;
using EPiServer.Logging;

namespace EPiServer.ConnectForSharePoint.Processor

{
    //the main purpose of this class is for metadata (contents from CMS) to sync with or downloads from SharePoint
    [ServiceConfiguration(typeof(IMetaDataProcessor), Lifecycle = ServiceInstanceScope.Singleton)]
    public class MetaDataProcessor : IMetaDataProcessor
    {
        /// <summary>
        /// Guards the check of the thread state in BeginProcessing, and of the thread state and
        /// the queue count in IsRunning.
        /// </summary>
        private static readonly object _lock = new object();
        private ILogger _logger;
        private ISharePointHelper _helper;
        private IMessageEmitterFactory _emitterFactory;
        private IServiceLocator _serviceLocator;
        /// <summary>
        /// These fields are static, so the thread, its inputs and its outcome are shared by all
        /// instances, not only by the registered singleton.
        /// </summary>
        internal static Thread _processingThread;
        public static bool _processingResult = true;
        internal static string _listids;
        internal static IEnumerable<SPList> _splists;
        public static Exception _processingException;
        /// <summary>
        /// This snapshot of the SharePoint items in the CMS is taken once per run and is used for
        /// updates and for the final deletion.
        /// </summary>
        internal IEnumerable<IContent> _SPItemsInCMs;
        internal bool _clearAllSPItemsWhenDone = true;
        /// <summary>
        /// Process and ProcessItemList check this flag between lists, pages and items.
        /// </summary>
        internal bool _stopSignaled;
        internal IList<SPListItem> _SPFolders = new List<SPListItem>(); 
        internal IList<SPListItem> _SPItems = new List<SPListItem>();
        /// <summary>
        /// Collects the items of every list, so stale CMS items are found across all lists at once.
        /// </summary>
        internal List<SPListItem> _AllSPItems = new List<SPListItem>();
        /// <summary>
        /// Set only by the internal constructor. It decides whether the processor helper comes from
        /// the service locator.
        /// </summary>
        private bool _isTest;
         

        [ExcludeFromCodeCoverage]
        public MetaDataProcessor()
        {
            _logger = LogManager.GetLogger();
            _helper = new SharePointHelper();
            _emitterFactory = new SharePointMessageEmitterFactory();
            _serviceLocator = ServiceLocator.Current;
            SharepointToCmsUtils = new SharepointToCmsUtilities(ServiceLocator.Current);
        }

        internal MetaDataProcessor(ILogger logger, ISharePointHelper helper, IMessageEmitterFactory emitter,
            IServiceLocator serviceLocator)
        {
            _logger = logger;
            _helper = helper;
            _emitterFactory = emitter;
            _serviceLocator = serviceLocator;
            _isTest = true;
            SharepointToCmsUtils = new SharepointToCmsUtilities(_serviceLocator);
        }

        private ISharepointToCmsUtilities SharepointToCmsUtils { get; set; }

        /// <summary>
        /// Starts a run only when no thread is alive. A call made during a run is ignored and its
        /// arguments are discarded. The result, exception and stop flag are reset before the thread
        /// starts.
        /// </summary>
        public void BeginProcessing(string listids, IEnumerable<SPList> splists)
        {
            lock (_lock)
            {
                if (_processingThread == null || !_processingThread.IsAlive)
                {
                    _listids = listids;
                    _splists = splists;
                    _processingThread = new Thread(Process);
                    _processingResult = true;
                    _processingException = null;
                    _stopSignaled = false;
                    _processingThread.Start();
                }
            }
        }

        /// <summary>
        /// A run counts as active while the thread is alive or while the emitter factory still
        /// reports queued messages, so the queue can keep it active after the thread ends.
        /// </summary>
        public bool IsRunning()
        {
            var running = true;
            lock (_lock)
            {
                var emitter = new SharePointMessageEmitterFactory();
                if (_processingThread == null || (!_processingThread.IsAlive && emitter.QueueCount == 0))
                {
                    running = false;
                }
            }
            return running;
        }

        /// <summary>
        /// Blocks the caller. Every 250 ms it clears the queue until IsRunning returns false,
        /// because without clearing, queued messages would keep IsRunning true.
        /// </summary>
        public void Stop()
        {
            _stopSignaled = true;
            var emitter = new SharePointMessageEmitterFactory();
            while (IsRunning())
            {
                emitter.Clear();
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Any exception ends the whole run and is recorded in _processingResult and
        /// _processingException instead of being thrown.
        /// </summary>
        internal void Process()
        {
            try
            {
                var lists = _helper.GetSelectedListViewIds(_splists);
                _SPItemsInCMs = SharepointToCmsUtils.FindSharePointItems();
                _logger.Debug(@"Sharepoint: Processing start. Current Items : " + _SPItemsInCMs.Count() + " Current folders: " + new FolderData().GetFolders().Count());
                _AllSPItems.Clear();
                foreach (var list in lists)
                {
                    if (_stopSignaled)
                    {
                        break;
                    }
                    _SPFolders.Clear();
                    _SPItems.Clear();
                    // Element 0 is the list GUID and element 1 is the view GUID. A malformed value
                    // makes new Guid throw, and the catch below records it.
                    var idListAndView = _helper.GetListAndViewIds(list.Key);
                    var splist = _splists.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[0])));

                    if (!_isTest)
                    {
                        new SharePointProcessorHelper();
                    }
                    else
                    {
                        _serviceLocator.GetInstance<ISharePointProcessorHelper>();
                    }

                    var spview = splist.Views.FirstOrDefault(f => f.Id.Equals(new Guid(idListAndView[1])));

                    // The root folder is added to _SPFolders before the items are read, so
                    // top-level items and folders can find it as their parent.
                    var rootFolder = SharepointToCmsUtils.CreateParentSPListItem(splist, spview);
                    var contentRef = SharepointToCmsUtils.AddOrUpdateFolder(_emitterFactory, rootFolder);
                    _SPFolders.Add(rootFolder);
                    _logger.Debug(@"Sharepoint: Processing SharePoint list: " + splist.Title + " ItemCount(including folders): " + splist.ItemCount);
                    string next;
                    // GetPagedItems returns the first page and sets next to the continuation. Each
                    // later call replaces next, and an empty value ends the loop.
                    ProcessItemList(splist, spview, rootFolder,
                        _helper.GetPagedItems(splist, spview, rootFolder.Folder, out next),spview.Scope);
                    while (!string.IsNullOrEmpty(next)&&!_stopSignaled)
                    {
                        _logger.Debug(@"Sharepoint: " + _SPItems.Count() + " folders : " + _SPFolders.Count());
                        ProcessItemList(splist, spview, rootFolder, 
                            _helper.GetNextPagedItems(splist, next, out next),spview.Scope);
                    }
                    _logger.Debug(@"Sharepoint: " + _SPItems.Count() + " folders : " + _SPFolders.Count());
                    // The cleanup runs only when the root folder exists in the CMS and no stop was
                    // signalled, so a partial run does not remove folders it has not seen yet.
                    if (contentRef != null && !_stopSignaled)
                    {
                        SharepointToCmsUtils.RemoveUserAddedFolders(_emitterFactory, contentRef);

                        SharepointToCmsUtils.RemoveSharePointAddedFolders(_emitterFactory, contentRef, _SPFolders);
                    }

                    _AllSPItems.AddRange(_SPItems);
                }
                //now remove stale items from CMS
                if (!_stopSignaled)
                {
                    SharepointToCmsUtils.DeleteDocumentsAndItems(_emitterFactory, _SPItemsInCMs, _AllSPItems);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Sharepoint: Error running update thread.", ex);
                _processingResult = false;
                _processingException = ex;
            }
            _logger.Debug("Sharepoint: Processing Complete. Items in Queue:" + _emitterFactory.QueueCount);
           
            // Clears the accumulated items unless the flag is turned off, so the next run starts
            // with an empty list.
            if (_clearAllSPItemsWhenDone)
            {
                _AllSPItems.Clear();
            }
        }

        /// <summary>
        /// Each item starts under the root folder and is moved under a matching folder when one has
        /// already been processed. Folders are created only when scope is 0. Otherwise items that
        /// are not files are added as plain items.
        /// </summary>
        internal void ProcessItemList(SPList list, SPListView view, SPListItem rootFolder, IEnumerable<SPListItem> items,int scope)
        {
            _logger.Debug("Sharepoint: Processing batch: " + items.Count());
            var fileService = _serviceLocator.GetInstance<IFilesFoldersService>();
           
            foreach (var item in items)
            {
                if (_stopSignaled)
                {
                    break;
                }
                
                item.entryPointId = -1;
                item.ParentFolderSharePointGuid = rootFolder.GUID;
                item.selectedView = view;
                if (item.Folder != null && scope == 0)
                {
                    //create a folder
                    var parent = fileService.LoadParentFolder(item.Folder);
                    var parentFolder = _SPFolders.FirstOrDefault(x => x.Folder.ServerRelativeUrl == parent.ServerRelativeUrl);
                    if (parentFolder != null)
                    {
                        item.ParentFolderSharePointGuid = parentFolder.GUID;
                    }
                    SharepointToCmsUtils.AddOrUpdateFolder(_emitterFactory, item);
                    _SPFolders.Add(item);
                }
                else if (item.File != null)
                {
                    //the document's ServerRelativeUrl ends with "/" and its FileName, we have to remove them to obtain folder url
                    var folderUrl = item.File.ServerRelativeUrl.Remove(item.File.ServerRelativeUrl.LastIndexOf('/'));
                    var parentFolder = _SPFolders.FirstOrDefault(x => x.Folder.ServerRelativeUrl == folderUrl);
                    if (parentFolder != null)
                    {
                        item.ParentFolderSharePointGuid = parentFolder.GUID;
                    }

                    //create a document
                    SharepointToCmsUtils.AddOrUpdateItem(_emitterFactory, item, _SPItemsInCMs);
                    _SPItems.Add(item);

                }
                else
                {
                    //create a item under rootfolder
                    SharepointToCmsUtils.AddOrUpdateItem(_emitterFactory, item, _SPItemsInCMs);
                    _SPItems.Add(item);
                }
            }
        }

    }
}
