/*
 * A blob whose bytes are streamed from SharePoint on read. When the builders create it, it carries
 * the list item and content link. When it is recreated from its URI alone, as the blob provider
 * does, those are empty, so OpenRead looks for a cached model wrapper whose BlobUri equals this
 * blob's ID.
 */
using System.Linq;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Providers;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using System;
using System.IO;
using EPiServer;

namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// The SharePoint blob interacts with SharePoint stream to get the file bytes.
    /// </summary>
    public class SharePointBlob : Blob
    {
        private static readonly ILogger _logger = LogManager.GetLogger();
        internal SPListItem FileItem { get; set; }
        internal ContentReference ContentLink { get; set; }
        /// <summary>
        /// Passed to the stream service to ask for a thumbnail rather than the full file.
        /// </summary>
        internal bool IsThumbnail { get; set; }
        
        public SharePointBlob(Uri id) : base(id)
        {
        }

        public override Stream OpenRead()
        {
            // This can happen in the editor mode
            if (this.FileItem == null)
            {
                _logger.Debug("The sharepoint blob of content link {0} has file item null", ContentLink);
                // Try to get from the cache and fix the item first
                var spContentCache = ContentProviderHelper.SharePointMediaProvider.ContentCache;
                // Each cached Files entry holds a list of wrappers; the first entry containing a
                // wrapper with a matching BlobUri is taken.
                var cachedItems = spContentCache.Files.FirstOrDefault(k => k.Value.Exists(v => v.BlobUri != null && v.BlobUri.Equals(this.ID)));
                // On a cache match, the item and link are restored and the normal read below is
                // used.
                if (cachedItems.Value != null)
                {
                    var imodelWrapper = cachedItems.Value.FirstOrDefault(v => v.BlobUri != null && v.BlobUri.Equals(this.ID));
                    if (imodelWrapper != null)
                    {
                        FileItem = imodelWrapper.ListItem;
                        ContentLink = imodelWrapper.ContentLink;
                    }
                }
                else
                {
                    // With no cache match, the stream is requested by blob URI alone.
                    _logger.Information("Get file stream of Uri: {0}", ID.OriginalString);
                    return SharePointHelper.SPServicesHub.SPFileStreamService.GetFileStream(this.ID, IsThumbnail);
                }
            }

            return SharePointHelper.SPServicesHub.SPFileStreamService.GetFileStream(this.FileItem, this.ContentLink, IsThumbnail);
        }
    }
}
