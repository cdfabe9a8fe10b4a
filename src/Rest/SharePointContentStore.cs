using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using System.Web.Mvc;
using EPiServer.Logging;

namespace EPiServer.ConnectForSharePoint.Rest
{
    /// <summary>
    /// The Content store is not intended to use by the add-on because the maaping name for the store is conflicting 
    /// with the one used by DdsFileManager registered by EPiServer CMS. 
    /// Logically, the add-on should have its own store because the DdsFileManager may be not supported in the future version of CMS 
    /// For the above reason, the SharePoint labels, like site collection and site etc. are not localized. 
    /// </summary>
    [RestStore("sharepointcontent")]
    public class SharePointContentStore : RestControllerBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        [HttpGet]
        public RestResult Get(int contentId)
        {
            var contentProvider = ContentProviderHelper.SharePointMediaProvider;
            // Content ids are resolved within the "sharepointcontent" provider.
            var contentReference = new ContentReference(contentId, "sharepointcontent");
            IModelWrapper modelWrapper;
            var content = contentProvider.LoadContent(contentReference, out modelWrapper);
            if (content != null)
            {
                // The wrapper is fetched separately when loading did not return one.
                if(modelWrapper == null)
                    modelWrapper = contentProvider.GetModelWrapper(contentReference);

                if (modelWrapper != null)
                {
                    var onCategories = content as ICategorizable;
                    // Tags are fetched only while Category is null. The content is then reinserted
                    // into the cache under the master language key, so later loads keep the tags
                    // and skip the fetch.
                    if (onCategories != null && onCategories.Category == null)
                    {
                        _logger.Debug("Get tags for content id {0}", contentId);
                        onCategories.Category = SharePointHelper.SPServicesHub.SPTagsService.GetTagsForListItem(modelWrapper.ListItem.EncodedAbsUrl);
                        CacheManager.Insert(DataFactoryCache.PageMasterLanguageCacheKey(contentReference), content);
                    }
                }
            }
            return null;
        }
    }
}
