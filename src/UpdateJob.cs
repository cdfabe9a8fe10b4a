using EPiServer.ConnectForSharePoint;
using EPiServer.Core;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.ConnectForSharePoint.Processor;
using EPiServer.ConnectForSharePoint.Messaging;
using System.Threading;
using EPiServer.Framework.Localization;

namespace EPiServer.ConnectForSharePoint
{
    [ScheduledPlugIn(DisplayName = "SharePoint Update", Description = "", LanguagePath = "/sharepoint/scheduledjob")]
    public class UpdateJob : ScheduledJobBase
    {
        /// <summary>
        /// Static, so the processor is shared by every instance of the job, and an instance made by
        /// the internal constructor sets it for later ones too.
        /// </summary>
        private static IMetaDataProcessor _metaDataProcessor;

        protected static String _listIds;

        protected static LocalizationService _localization;
        private IServiceLocator _serviceLocator;
        /// <summary>
        /// Constructor
        /// </summary>
        public UpdateJob()
        {
            _serviceLocator = EPiServer.ServiceLocation.ServiceLocator.Current;
            IsStoppable = true;
        }

        /// <summary>
        /// Internal constructor
        /// </summary>
        /// <param name="locator">ServiceLocator to use for getting services</param>
        /// <param name="processor">MetaData processor to use</param>
        /// <param name="ListIds">List of ids to sync</param>
        internal UpdateJob(IServiceLocator locator, IMetaDataProcessor processor, String ListIds)
        {
            _metaDataProcessor = processor;
            _listIds = ListIds;
            _serviceLocator = locator;
            IsStoppable = true;
        }

        /// <summary>
        /// Set by Stop and read only inside WaitForDone, so a stop before processing begins takes
        /// effect once the wait starts.
        /// </summary>
        private bool _stopSignaled;
        /// <summary>
        /// Called when a user clicks on Stop for a manually started job, or when ASP.NET shuts down.
        /// </summary>
        public override void Stop()
        {
            _stopSignaled = true;
        }

        /// <summary>
        /// The actual execute call that are called by the timer.
        /// </summary>
        /// <returns></returns>
        public override String Execute()
        {
            if (_metaDataProcessor == null)
            {
                _metaDataProcessor = _serviceLocator.GetInstance<IMetaDataProcessor>();
            }

            // If processing is already under way, this run does not start another one and only
            // waits for the current one to finish.
            if (_metaDataProcessor.IsRunning())
            {
                return WaitForDone();
            }

            //Or else LocalizationService null in the scinario that executed by wcf.
            if (_localization == null)
            {
                _localization = LocalizationService.Current;
            }
            else
            {
                //Get the lastest LocalizationService when data from web are updated at the scinario that executed by wcf.
                _localization = ServiceLocation.ServiceLocator.Current.GetInstance<LocalizationService>();
            }

            // Get Entry Point from CMS
            ContentReference entryPoint = default(ContentReference);
            String folderName = "";

            entryPoint = SharePointSettings.Current.EntryPoint;
            folderName = SharePointSettings.Current.EntryPointFolderName;


            // Get Lists
            IListsViewsService listsService = _serviceLocator.GetInstance<IListsViewsService>();
            IEnumerable<Models.SPList> pagesLibGenericLists = listsService.GetLists((int)ListBaseType.DocumentLibrary);
            IEnumerable<Models.SPList> genericLists = listsService.GetLists((int)ListBaseType.GenericList);
            // Page libraries come first, followed by generic lists.
            IEnumerable<Models.SPList> lists = pagesLibGenericLists.Concat(genericLists);

            // Check default folder
            ContentFolder entryPointFolder = null;
            IContentRepository contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
            bool loaded = contentRepository.TryGet(entryPoint, out entryPointFolder);

            // Processing begins only if the entry point is set, loads as a content folder and is
            // not deleted; otherwise the job reports and throws a localized message naming the
            // configured folder.
            if (ContentReference.EmptyReference != entryPoint
                && loaded == true
                && entryPointFolder.IsDeleted == false)
            {
                // A list subset given through the internal constructor takes precedence over the
                // list ids in the site settings.
                if (_listIds == null)
                {
                    // No list subset is provided in the schedulded job
                    _metaDataProcessor.BeginProcessing(SharePointSettings.Current.ListIds, lists);
                }
                else
                {
                    // Otherwise, use it
                    _metaDataProcessor.BeginProcessing(_listIds, lists);
                }

                return WaitForDone();
            }

            string message = string.Format(_localization.GetString("/sharepoint/admin/message/folderdeleted"), folderName);
            OnStatusChanged(message);
            // Throwing makes the scheduler record the run as failed, and the status update shows
            // the same text.
            throw new System.Exception(message);
        }

        /// <summary>
        /// Waits until the MetaData processor turns up to false.
        /// </summary>
        /// <returns></returns>
        public String WaitForDone()
        {
            SharePointMessageEmitterFactory factory = new SharePointMessageEmitterFactory();

            // Polls every 250 ms; while running, a stop request is forwarded to the processor each
            // pass rather than ending the loop at once.
            while (_metaDataProcessor.IsRunning())
            {
                OnStatusChanged(String.Format("Processing {0} items.", factory.QueueCount));
                if (_stopSignaled)
                {
                    _metaDataProcessor.Stop();
                }
                Thread.Sleep(250);
            }

            // After the processor stops, queued messages still drain; a stop here clears the queue
            // so the loop can end.
            while (factory.QueueCount > 0)
            {
                OnStatusChanged(string.Format("Processing {0} items.", factory.QueueCount));
                if (_stopSignaled)
                {
                    factory.Clear();
                }
                Thread.Sleep(250);
            }

            // The outcome is read from static state on the processor class, so it reflects the
            // last processing run.
            if (!MetaDataProcessor._processingResult)
                return "Failed : " + MetaDataProcessor._processingException.Message;

            return "Completed.";
        }
    }
}
