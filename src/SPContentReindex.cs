/*
 * Search handler for SharePoint content. It walks every descendant of the configured entry point
 * and updates the index for each item that is not a content folder and, if versionable, is
 * published. Instances come from the CreateInstance factory, which copies the search service's
 * active flag. Indexing is skipped when search is inactive or no entry point is configured.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Search;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Validator;

namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// The container builds this type through CreateInstance, so ServiceActive is set on every
    /// resolved instance.
    /// </summary>
    [ServiceConfiguration(typeof(SPContentReindex), FactoryMember = "CreateInstance")]
    public class SPContentReindex : ContentSearchHandler
    {
        private IContentRepository _contentRepository;
        private ILogger _logger = LogManager.GetLogger();

        public SPContentReindex(SearchHandler searchHandler, IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, SearchIndexConfig searchIndexConfig)
            : base(searchHandler, contentRepository, contentTypeRepository, searchIndexConfig)
        {
            contentRepository.ThrowIfNull("contentRepository");
            _contentRepository = contentRepository;
        }

        public static SPContentReindex CreateInstance(SearchHandler searchHandler, IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, SearchIndexConfig searchIndexConfig)
        {
            return new SPContentReindex(searchHandler, contentRepository, contentTypeRepository, searchIndexConfig)
            {
                ServiceActive = SearchSettings.Config.Active
            };
        }

        public override void IndexPublishedContent()
        {
            if (!ServiceActive)
            {
                _logger.Information("SharePoint contents are not indexed since the search service is configured to be not active.");
                return;
            }

            var sharePointSettings = SharePointSettings.Current;
            if (ContentReference.IsNullOrEmpty(sharePointSettings.EntryPoint))
            {
                _logger.Information("SharePoint contents are not indexed since there is no SharePoint entry point set.");
                return;
            }

            var queue = GetQueueItems(sharePointSettings.EntryPoint);
            // All descendants are loaded into the queue before any is indexed, and they are then
            // handled in the order GetDescendents returned them.
            while (queue.Count() > 0)
            {
                var item = queue.Dequeue();
                // Folders carry no indexable data and are skipped.
                if(item is ContentFolder)
                    continue;

                var versionable = item as IVersionable;
                // Items that are not versionable are indexed whatever their state; only
                // versionable items must be published.
                if(versionable != null && versionable.Status != VersionStatus.Published)
                    continue;

                UpdateItem(item);
            }
        }

        /// <summary>
        /// The root itself is not queued, because GetDescendents returns only the links below it.
        /// </summary>
        private Queue<IContent> GetQueueItems(ContentReference rootLink)
        {
            var queue = new Queue<IContent>();

            var links = _contentRepository.GetDescendents(rootLink);
            links.Select(clink => _contentRepository.Get<IContent>(clink))
                .ToList().ForEach(c => queue.Enqueue(c));

            return queue;
        }
    }
}
