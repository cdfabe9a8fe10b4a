/*
 * Reads files and thumbnails of SharePoint list items through a client context, and clears stale
 * mappings and caches when a file can no longer be read. A blob id is resolved through the content
 * mapping repository to an external identifier whose segment holds '~'-separated parts, of which
 * the first is the list id and the third the item id; the item's file is then fetched with
 * OpenBinaryDirect. Thumbnails follow the configured ThumbnailOptions: a generic default image, or
 * a SharePoint thumbnail or the original file resized to 48 by 48 by an image service. Failed
 * reads return an empty stream instead of throwing, and a file that cannot be reached is removed
 * from the mapping and caches.
 */
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Providers;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.ImageLibrary;
using log4net;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EPiServer.ConnectForSharePoint
{
    public partial class SharePointAdapter
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SharePointAdapter));
        /// <summary>
        /// Shared lock guarding the one-time load of the default thumbnail bytes.
        /// </summary>
        private static object _lock = new object();
        private ISharePointContentMappingRepository _sharePointRepository;
        private ISharePointContentCacheProvider _contentCache;
        private ClientContext _clientContext;

       

        private static byte[] _defaultThumbnailData;
        private static byte[] DefaultThumbnailData
        {
            get
            {
                // Double-checked: if the image file does not exist the field stays null and each
                // later access checks again.
                if (_defaultThumbnailData == null)
                {
                    lock (_lock)
                    {
                        if (_defaultThumbnailData == null)
                        {
                            var defaultImagePhysicalPath = ModuleHelper.ToPhysicalVPPClientResource("ClientResources/Images/DefaultThumbnail.png");
                            if (System.IO.File.Exists(defaultImagePhysicalPath))
                            {
                                using (var fs = new FileStream(defaultImagePhysicalPath, FileMode.Open, FileAccess.Read))
                                {
                                    var data = new byte[fs.Length];
                                    // A single Read is assumed to fill the whole buffer; the field
                                    // is set only once it is read, for the unlocked check above.
                                    fs.Read(data, 0, (int)fs.Length);
                                    _defaultThumbnailData = data;
                                }
                            }
                        }
                    }                    
                }
                return _defaultThumbnailData;
            }
        }
        
        /// <summary>
        /// Builds its client context through SharePointHelper and the other services through the
        /// service locator.
        /// </summary>
        public SharePointAdapter() : this(SharePointHelper.GetClientContext())
        {
        }

        public SharePointAdapter(ClientContext clientContext)
            : this(clientContext, ServiceLocator.Current.GetInstance<ISharePointContentMappingRepository>(), ServiceLocator.Current.GetInstance<ISharePointContentCacheProvider>())
        {
        }

        public SharePointAdapter(ClientContext clientContext, ISharePointContentMappingRepository sharePointRepository,
            ISharePointContentCacheProvider contentCache)
        {
            // Only the client context is null-checked; the repository and cache are stored as
            // given.
            Validator.ThrowIfNull("clientContext", clientContext);
            _clientContext = clientContext;
            _sharePointRepository = sharePointRepository;
            _contentCache = contentCache;
        }

        public List<KeyValuePair<string, string>> GetAllViews()
        {
            var allLists = GetAllLists();
            return GetListViewPair(allLists);
        }

        /// <summary>
        /// Keys are "listId~viewId" and values "List title - View title", so list Docs with view
        /// All Items shows as "Docs - All Items". Lists whose BaseTemplate is not in
        /// SupportedBaseTemplates, such as 100, are skipped, as are hidden views; the lists' Title,
        /// Id, BaseTemplate and Views must already be loaded on the collection.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetListViewPair(ListCollection listCollection)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var list in listCollection)
            {
                if (!Enum.IsDefined(typeof(SupportedBaseTemplates), list.BaseTemplate))
                {
                    continue;
                }
                foreach (var view in list.Views)
                {
                    if (view.Hidden)
                    {
                        continue;
                    }
                    var viewName = string.Format("{0} - {1}", list.Title, view.Title);
                    pairs.Add(new KeyValuePair<string, string>(string.Format("{0}~{1}", list.Id.ToString(), view.Id.ToString()), viewName));
                }
            }

            return pairs;
        }


        /// <summary>
        /// Loads only File.ServerRelativeUrl; any query failure, such as an unknown item id, is
        /// swallowed and gives null.
        /// </summary>
        public ListItem GetListItem(Guid listId, string listItemId)
        {
            var list = _clientContext.Web.Lists.GetById(listId);
            var item = list.GetItemById(listItemId);
            _clientContext.Load(item, item1 => item1.File.ServerRelativeUrl);
            try
            {
                _clientContext.ExecuteQuery();
            }
            catch
            {
                return null;
            }
            return item;
        }

        public Stream GetFileStream(Uri blobId, bool isThumbnail)
        {
            var memoryStream = new MemoryStream();
            try
            {
                var mappedIdentity = _sharePointRepository.GetIdentity(Guid.Parse(blobId.Segments[1].Replace("/", string.Empty)));
                if (mappedIdentity == null)
                {
                    // An unmapped blob yields an empty stream, not null.
                    return memoryStream;
                }

                var identiferSegments = mappedIdentity.ExternalIdentifier.Segments[1].ToString().Split('~');
                // The identifier segment must split into exactly three parts; "listGuid~x~42"
                // reads list listGuid and item "42", and the middle part is not used here.
                if (identiferSegments.Count() != 3)
                {
                    return memoryStream;
                }

                var item = GetListItem(Guid.Parse(identiferSegments[0]), identiferSegments[2]);

                return GetFileStream(item, mappedIdentity.ContentLink, isThumbnail);
            }
            catch (Exception ex)
            {
                // Any failure, such as a malformed guid, is logged and answered with an empty
                // stream.
                _log.Error(ex);
            }

            return memoryStream;
        }

        /// <summary>
        /// First tries the URL already loaded on the item; if that read fails, reloads the URL from
        /// SharePoint and tries again. If the reload throws or the second read also fails, the
        /// mapping and caches for the old URL are cleared and an empty stream is returned.
        /// </summary>
        public Stream GetFileStream(ListItem listItem, ContentReference contentLink, bool isThumbnail)
        {
            if (listItem == null)
            {
                
                return new MemoryStream();
            }

            var memoryStream = GetBinaryDataFromUrl(listItem.File.ServerRelativeUrl, isThumbnail);
            if (memoryStream != null)
            {
                return memoryStream;
            }
            // Captured before the reload so RemoveFile works on the URL that failed, not a
            // refreshed one.
            var url = listItem.File.ServerRelativeUrl;
            try
            {
                listItem.Context.Load(listItem, item => item.File.ServerRelativeUrl);                
                listItem.Context.ExecuteQuery();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                RemoveFile(url, contentLink);
                return new MemoryStream();
            }
            if (listItem != null && listItem.File != null)
            {
                memoryStream = GetBinaryDataFromUrl(listItem.File.ServerRelativeUrl, isThumbnail);
                if (memoryStream != null)
                {
                    return memoryStream;
                }                
            }
            RemoveFile(url, contentLink);
            return new MemoryStream();
        }

        /// <summary>
        /// Returns null when the file could not be read. A non-thumbnail request gets the raw file;
        /// GenericThumbnailForAll always gets the default image. Otherwise the SharePoint thumbnail
        /// is tried first and resized; if it is absent, CreateThumbnailForAll and any option other
        /// than OnlySharePointThumbnail resize the original, while OnlySharePointThumbnail falls
        /// back to the default image. The default image is never null here, so the caller treats it
        /// as a successful read.
        /// </summary>
        private MemoryStream GetBinaryDataFromUrl(string serverRelativeUrl, bool isThumbnail)
        {
            if (!isThumbnail)
            {
                return OpenDirectFile(serverRelativeUrl);
            }
            var currentOption = SharePointSection.Instance.SelectedThumbnailOption;
            if (currentOption == ThumbnailOptions.GenericThumbnailForAll)
            {
                return OpenGenericDefaultImage();
            }

            var sharePointThumbnail = OpenDirectFile(GetSharePointThumbnailUrl(serverRelativeUrl));
            if (sharePointThumbnail != null)
            {
                return MakeThumbnail(sharePointThumbnail, serverRelativeUrl);
            }

            if (currentOption != ThumbnailOptions.OnlySharePointThumbnail)
            {
                return MakeThumbnail(OpenDirectFile(serverRelativeUrl), serverRelativeUrl);
            }

            return OpenGenericDefaultImage();


        }

        /// <summary>
        /// Copies the whole remote file into memory so the SharePoint response stream can be closed
        /// at once; any error is logged and turned into null.
        /// </summary>
        private MemoryStream OpenDirectFile(string filePath)
        {
            try
            {
                var memoryStream = new MemoryStream();
                using (var objStream = Microsoft.SharePoint.Client.File.OpenBinaryDirect(_clientContext, filePath).Stream)
                {
                    objStream.CopyTo(memoryStream);
                    objStream.Flush();
                }
                // Rewound so callers and MakeThumbnail read from the first byte.
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        private MemoryStream OpenGenericDefaultImage()
        {
            return new MemoryStream(DefaultThumbnailData);
        }

        /// <summary>
        /// Deletes the mapping, then takes the parent folder URL, e.g. "/sites/a/Docs/f.pdf" gives
        /// "/sites/a/Docs". Every cached folder whose list-item folder URL matches it, ignoring
        /// case, has its children cache entry dropped and the file removed from the content cache;
        /// the content's own page cache entry is removed last.
        /// </summary>
        private void RemoveFile(string serverRelativeUrl, ContentReference contentLink)
        {
            _sharePointRepository.Delete(contentLink);
            var parentUrl = serverRelativeUrl.Remove(serverRelativeUrl.LastIndexOf('/'));
            if (_contentCache.Folders != null && _contentCache.Folders.Count > 0)
            {
                foreach (var kv in _contentCache.Folders)
                {
                    var list = kv.Value;

                    var matches = list.Where(f => f.ListItem != null && f.ListItem.Folder != null && f.ListItem.Folder.ServerRelativeUrl.Equals(parentUrl, StringComparison.InvariantCultureIgnoreCase));


                    foreach (var item in matches)
                    {
                        var key = DataFactoryCache.ChildrenCacheKey(item.ContentLink);
                        CacheManager.Remove(key);
                        _contentCache.RemoveFileFromCache(item.ContentLink, serverRelativeUrl);
                    }
                }
            }

            // Remove page cache
            CacheManager.Remove(DataFactoryCache.PageCommonCacheKey(contentLink));
        }

        /// <summary>
        /// Reads the whole stream into a buffer sized by Length, so the stream must be seekable and
        /// positioned at its start. The MIME type comes from the original file name, and the
        /// client, built from the endpoint configuration named ImageServiceClientEndPoint, is
        /// disposed after the single call.
        /// </summary>
        private MemoryStream MakeThumbnail(Stream reader, string itemFileName)
        {
            if (reader == null)
            {
                return null;
            }
            byte[] data = new byte[reader.Length];           
            reader.Read(data, 0, (int)reader.Length);

            // One ThumbnailByArea operation to 48 by 48 pixels.
            IEnumerable<ImageOperation> operations = new List<ImageOperation> { new ImageOperation(ImageEditorCommand.ThumbnailByArea, 48, 48) };
            using (var client = new ImageLibrary.ImageServiceClient("ImageServiceClientEndPoint"))
            {
                var content = client.RenderImage(data, operations, EPiServer.Web.MimeMapping.GetMimeMapping(itemFileName), 1.0f, 50);
                return new MemoryStream(content);
            }
        }

        /// <summary>
        /// Maps a file URL to SharePoint's thumbnail path: "/sites/a/Pics/photo.png" becomes
        /// "/sites/a/Pics/_t/photo_png.jpg". Empty or whitespace input gives an empty string, and a
        /// URL ending in '/' is returned unchanged.
        /// </summary>
        private string GetSharePointThumbnailUrl(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return string.Empty;
            }

            var segments = imageUrl.Split('/');
            if (!segments.Any())
            {
                return imageUrl;
            }

            var fileName = segments.LastOrDefault();

            if (string.IsNullOrWhiteSpace(fileName))
            {
                return imageUrl;
            }

            // A file name without '.' has no thumbnail form and is returned as given.
            if (fileName.LastIndexOf('.') < 0)
            {
                return imageUrl;
            }

            // Splits at the last dot, so "archive.tar.gz" gives name "archive.tar" and extension
            // "gz", hence "archive.tar_gz.jpg".
            var nameWithoutExtension = fileName.Substring(0, fileName.LastIndexOf('.'));
            
            var extensionIndex = fileName.LastIndexOf('.') + 1;
            var extension = fileName.Substring(extensionIndex, fileName.Length - extensionIndex);                                 

            // Inserts a "_t" folder just before the final slash, between the parent folder and the
            // file name.
            imageUrl = imageUrl.Insert(imageUrl.LastIndexOf('/'), "/_t");
            // Only the last segment, the file name, is replaced; folder names stay as they are.
            imageUrl = imageUrl.Remove(imageUrl.LastIndexOf('/') + 1) + string.Join(string.Empty,new string[]{  nameWithoutExtension , "_", extension, ".jpg"});
            return imageUrl;
        }


    }
}
