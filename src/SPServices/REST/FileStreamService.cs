/*
 * Fetches SharePoint files and thumbnails over the REST API and returns them as in-memory streams.
 * A blob URI is resolved through the content mapping repository to a list GUID and item id, the
 * list item is loaded, and its server-relative URL is downloaded with up to four attempts.
 * Thumbnails follow the configured ThumbnailOption: a bundled default image, the SharePoint "_t"
 * rendition, or the full file scaled to 48 by 48 by the image service. When a file still cannot be
 * read after its list item is reloaded, the content mapping and related cache entries are dropped.
 * It can also fetch one list item's JSON through a CAML getitems request built from a list view.
 */
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Providers;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using EPiServer.Core;
using EPiServer.ImageLibrary;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
    /// <summary>
    /// Registered in the service container as the IFileStreamService implementation; request
    /// sending and URL encoding come from RESTServiceBase.
    /// </summary>
    [ServiceConfiguration(typeof(IFileStreamService))]
    public class FileStreamService : RESTServiceBase, IFileStreamService
    {
        private IListsViewsService _spListsService;
        private IFilesFoldersService _spFilesFoldersService;

        /// <summary>
        /// Both services are resolved from the service locator at construction, so they must be
        /// registered before the first instance is created.
        /// </summary>
        public FileStreamService()
        {
            _spListsService = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IListsViewsService>();
            _spFilesFoldersService = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IFilesFoldersService>();


        }
        /// <summary>
        /// The URL goes into the request without EncodeDataForRESTRequest, so it must already be in
        /// the form the REST call accepts; null comes back when every attempt fails.
        /// </summary>
        public Stream GetFileSteam(string relativeUrl)
        {
            return OpenDirectFile(relativeUrl);
        }

        /// <summary>
        /// Default thumbnail bytes, shared by all instances and loaded on first use.
        /// </summary>
        private static byte[] _defaultThumbnailData;

        private static byte[] DefaultThumbnailData
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once loaded, and the inner
                // test keeps a second thread from reading the file again. If the file does not
                // exist, the field stays null and the check is repeated on every call.
                if (_defaultThumbnailData == null)
                {
                    lock (_lock)
                    {
                        if (_defaultThumbnailData == null)
                        {
                            var defaultImagePhysicalPath = ModuleHelper.ToPhysicalVPPClientResource("ClientResources/Images/DefaultThumbnail.png");
                            if (System.IO.File.Exists(defaultImagePhysicalPath))
                            {
                                _defaultThumbnailData = System.IO.File.ReadAllBytes(defaultImagePhysicalPath);
                            }
                        }
                    }
                }
                return _defaultThumbnailData;
            }
        }

        public Stream GetFileStream(Uri blobId, bool isThumbnail)
        {
            var memoryStream = new MemoryStream();
            try
            {
                // The second URI segment, stripped of slashes, is parsed as the mapped content's
                // GUID. A missing mapping or a malformed identifier gives an empty stream rather
                // than an exception.
                var sharePointRepository = ServiceLocator.Current.GetInstance<ISharePointContentMappingRepository>();
                var mappedIdentity = sharePointRepository.GetIdentity(Guid.Parse(blobId.Segments[1].Replace("/", string.Empty)));
                if (mappedIdentity == null)
                {
                    return memoryStream;
                }

                // The mapped identifier's second segment must split on '~' into exactly three
                // parts. For "X~Y~Z", X is parsed as the list GUID and Z is the item id. Y is not
                // used.
                var identiferSegments = mappedIdentity.ExternalIdentifier.Segments[1].Split('~');
                if (identiferSegments.Count() != 3)
                {
                    return memoryStream;
                }

                // A bad GUID or a failed REST call lands in the catch below, so the caller gets an
                // empty stream, never an exception.
                var item = _spListsService.GetListItem(new SPList { Id = Guid.Parse(identiferSegments[0]) }, identiferSegments[2]);

                return GetFileStream(item, mappedIdentity.ContentLink, isThumbnail);
            }
            catch (Exception ex)
            {
                _logger.Error($"GetFileStream - cannot get the file of blob {blobId}.", ex);
            }

            return memoryStream;
        }

        /// <summary>
        /// Tries the file's current URL first. If that yields nothing, it reloads the item to pick
        /// up its current File and tries again. If both fail, RemoveFile clears the mapping and
        /// caches, and an empty stream is returned.
        /// </summary>
        public Stream GetFileStream(SPListItem listItem, ContentReference contentLink, bool isThumbnail)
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

            // The original URL is kept because listItem.File may be replaced below, and the
            // cleanup must target the entries stored under the old URL.
            var url = listItem.File.ServerRelativeUrl;
            SPListItem reloadedItem;
            try
            {
                reloadedItem = _spListsService.GetListItem(listItem.ParentList, listItem.Id.ToString());
            }
            catch (Exception ex)
            {
                _logger.Error($"GetFileStream - cannot reload the list item of {url}.", ex);
                RemoveFile(url, contentLink);
                return new MemoryStream();
            }

            if (reloadedItem != null && reloadedItem.File != null)
            {
                // This changes the caller's item, so later reads through that object see the
                // reloaded file.
                listItem.File = reloadedItem.File;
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
        /// A null result means no data could be read, which makes GetFileStream reload the item.
        /// With the full-file fallback, a failed download passes null through MakeThumbnail and so
        /// also returns null.
        /// </summary>
        private MemoryStream GetBinaryDataFromUrl(string serverRelativeUrl, bool isThumbnail)
        {
            if (!isThumbnail)
            {
                return OpenDirectFile(EncodeDataForRESTRequest(serverRelativeUrl));
            }

            var currentOption = SharePointSettings.Current.ThumbnailOption;
            if (currentOption == ThumbnailOptions.GenericThumbnailForAll)
            {
                return OpenGenericDefaultImage();
            }

            // GetSharePointThumbnailUrl turns /lib/photo.png into /lib/_t/photo_png.jpg. When that
            // rendition cannot be opened, the next steps decide between scaling the original and
            // the default image.
            var sharePointThumbnail = OpenDirectFile(EncodeDataForRESTRequest(GetSharePointThumbnailUrl(serverRelativeUrl)));
            if (sharePointThumbnail != null)
            {
                return MakeThumbnail(sharePointThumbnail, serverRelativeUrl);
            }

            if (currentOption != ThumbnailOptions.OnlySharePointThumbnail)
            {
                return MakeThumbnail(OpenDirectFile(EncodeDataForRESTRequest(serverRelativeUrl)), serverRelativeUrl);
            }

            return OpenGenericDefaultImage();
        }

        /// <summary>
        /// Each call wraps the shared array in a new stream, so each caller reads from its own
        /// position.
        /// </summary>
        private MemoryStream OpenGenericDefaultImage()
        {
            return new MemoryStream(DefaultThumbnailData);
        }

        /// <summary>
        /// Drops the content's mapping, and the cached children of the file's folder and the
        /// file's cache entry, so the file is looked up again.
        /// </summary>
        private void RemoveFile(string serverRelativeUrl, ContentReference contentLink)
        {
            ServiceLocator.Current.GetInstance<ISharePointContentMappingRepository>().Delete(contentLink);
            var contentCache = ServiceLocator.Current.GetInstance<ISharePointContentCacheProvider>();
            // Cuts off the file name, so "/sites/a/lib/doc.docx" gives "/sites/a/lib".
            var parentUrl = serverRelativeUrl.Remove(serverRelativeUrl.LastIndexOf('/'));
            if (contentCache.Folders != null && contentCache.Folders.Count > 0)
            {
                foreach (var kv in contentCache.Folders)
                {
                    // Picks cached folder entries whose own folder URL equals the parent URL,
                    // ignoring case. Each match has its children cache entry and its cached copy
                    // of this file cleared.
                    var matches = kv.Value.Where(f => f.ListItem != null && f.ListItem.Folder != null && f.ListItem.Folder.ServerRelativeUrl.Equals(parentUrl, StringComparison.InvariantCultureIgnoreCase));

                    foreach (var item in matches)
                    {
                        CacheManager.Remove(DataFactoryCache.ChildrenCacheKey(item.ContentLink));
                        contentCache.RemoveFileFromCache(item.ContentLink, serverRelativeUrl);
                    }
                }
            }

            // Remove page cache
            CacheManager.Remove(DataFactoryCache.PageCommonCacheKey(contentLink));
        }

        /// <summary>
        /// Scales the image to a 48 by 48 area with the image service; null when there is no image.
        /// </summary>
        private MemoryStream MakeThumbnail(Stream reader, string itemFileName)
        {
            if (reader == null)
            {
                return null;
            }

            // Reads the whole stream in one call, sized by Length. This depends on a seekable
            // stream positioned at the start, which OpenDirectFileWithRetry provides by rewinding.
            byte[] data = new byte[reader.Length];
            reader.Read(data, 0, (int)reader.Length);

            IEnumerable<ImageOperation> operations = new List<ImageOperation> { new ImageOperation(ImageEditorCommand.ThumbnailByArea, 48, 48) };
            // The client is built from the endpoint configuration named
            // "ImageServiceClientEndPoint", which has to exist in the application's configuration.
            using (var client = new ImageServiceClient("ImageServiceClientEndPoint"))
            {
                // The MIME type is taken from the extension of the original file's URL.
                var content = client.RenderImage(data, operations, System.Web.MimeMapping.GetMimeMapping(itemFileName), 1.0f, 50);
                return new MemoryStream(content);
            }
        }

        /// <summary>
        /// Returns the OData select and expand values without a leading "$". The two video fields
        /// are added only when getVideoInfo is true.
        /// </summary>
        private static string[] GetItemExpandQuery(bool getVideoInfo)
        {
            var sb = new StringBuilder();

            sb.Append("select=Id,GUID,Created,Modified,FileSystemObjectType,Title,EncodedAbsUrl");

            if (getVideoInfo)
            {
                sb.Append(",VideoSetShowDownloadLink,VideoSetShowEmbedLink");
            }

            sb.Append(",File/Name,File/Length,File/Level,File/ServerRelativeUrl,File/TimeCreated,File/TimeLastModified");
            sb.Append(",Folder/Name,Folder/ItemCount,Folder/ServerRelativeUrl,Folder/TimeCreated,Folder/TimeLastModified");

            string expand = "expand=File/Name,Folder/Name";

            return new[] { sb.ToString(), expand };
        }

        /// <summary>
        /// Posts a CAML query for a single item to the list's getitems endpoint and returns the raw
        /// JSON text.
        /// </summary>
        public string GetListItemJsonData(SPListItem item)
        {

            var parentList = item.ParentList;
            SPListView selectedView = null;
            // Falls back to the list's first view; First() throws if the list has no views.
            if (item.selectedView == null)
            {
                selectedView = item.ParentList.Views.First();
            }
            else
            {
                selectedView = item.selectedView;
            }


            var restRequest = new EPiServer.ConnectForSharePoint.Rest.Requests.RestJsonRequest(String.Format( "/_api/web/lists(guid'{0}')/getitems", parentList.Id), "POST");


            var sb = new StringBuilder("{ 'query' : {'__metadata': { 'type': 'SP.CamlQuery' }, ");

            // Adds a wildcard FieldRef and MetaInfo at the start of the view's field list so all
            // fields come back. A view without a "<ViewFields>" tag is left unchanged.
            string itemViewXML = selectedView.ListViewXml.Replace("<ViewFields>", "<ViewFields Properties=\"true\">  <FieldRef Name=\"*\" /> <FieldRef Name=\"MetaInfo\" />");

            // RecursiveAll lets the query match items inside subfolders. The replace only matches
            // "<View " written with a trailing space.
            itemViewXML = itemViewXML.Replace("<View ", "<View Scope=\"RecursiveAll\" ");



            string itemViewXMLWithIDFilter;

            // A view whose Query has its own Where keeps it, joined to the ID filter with And.
            // Otherwise a view with a <Query> element gets the ID filter inserted right after the
            // opening tag; one with only a self-closing <Query /> has it replaced by a full
            // element. If neither form appears, no filter is added.
            if (itemViewXML.Contains("<Where>"))
            {
                // For item 7, "<Where><Eq>A</Eq></Where>" becomes
                // "<Where><And><Eq>…ID…7…</Eq><Eq>A</Eq></And></Where>", so the view's own
                // condition still applies.
                itemViewXMLWithIDFilter = itemViewXML.Replace("<Where>", "<Where><And><Eq><FieldRef Name=\"ID\"/><Value Type =\"Lookup\">" + item.Id + "</Value></Eq>").Replace("</Where>", "</And></Where>");
            }
            else if (itemViewXML.Contains("<Query>") == true)
            {
                itemViewXMLWithIDFilter = (itemViewXML.Replace("<Query>", "<Query><Where><Eq><FieldRef Name=\"ID\"/><Value Type =\"Lookup\">" + item.Id + "</Value></Eq></Where>"));
            } else
            {
                itemViewXMLWithIDFilter = (itemViewXML.Replace("<Query />", "<Query><Where><Eq><FieldRef Name=\"ID\"/><Value Type =\"Lookup\">" + item.Id + "</Value></Eq></Where></Query>"));
            }

            // The view XML is escaped with EncodeDataForCAMLQuery before it goes inside the
            // single-quoted ViewXml value.
            sb.AppendFormat("'ViewXml': '{0}'", EncodeDataForCAMLQuery(itemViewXMLWithIDFilter));

            sb.Append(",'DatesInUtc': 'true'");
            sb.Append(" } }");

            var json = SendRequest(restRequest, sb.ToString());

            // This is a plain text replace. It renames "Id" to "IDDD" only where "Id" directly
            // follows "FileSystemObjectType":0 in the serialized output.
            json = json.Replace("\"FileSystemObjectType\":0,\"Id\"", "\"FileSystemObjectType\":0,\"IDDD\"");


            return json;

        }

        /// <summary>
        /// Turns the final exception from the retry loop into null, which every caller here reads
        /// as "no data".
        /// </summary>
        MemoryStream OpenDirectFile(string fileRelativeUrl)
        {
            try
            {
                return OpenDirectFileWithRetry(fileRelativeUrl);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes one first attempt and up to three more, with no delay between them. A warning is
        /// logged for each retry. After the fourth failure the exception is logged and rethrown.
        /// </summary>
        MemoryStream OpenDirectFileWithRetry(string fileRelativeUrl)
        {

            int retryCount = 0;
            int maxRetryCount = 3;

            while (true)
            {

                try
                {

                    // Calls openbinarystream with binaryStringResponseBody=true to get the file's
                    // raw bytes.
                    var req = new RestJsonRequest(string.Format("/_api/Web/GetFileByServerRelativeUrl('{0}')/openbinarystream", fileRelativeUrl));

                    var queryParameters = new System.Collections.Specialized.NameValueCollection();
                    queryParameters.Add("binaryStringResponseBody", "true");


                    // The response is copied fully into memory and then rewound. That lets the
                    // connection close right away and gives callers a seekable stream with a known
                    // Length.
                    MemoryStream memory = new MemoryStream();
                    using (var response = GetResponseStream(req, queryParameters: queryParameters))
                    {
                        response.CopyTo(memory);
                        response.Flush();

                    }
                    memory.Seek(0, SeekOrigin.Begin);
                    return memory;
                }
                catch (Exception ex)
                {
                    retryCount += 1;

                    if (retryCount > maxRetryCount)
                    {
                        _logger.Error($"OpenDirectFileWithRetry - failed after {maxRetryCount} attempts.", ex);
                        throw;

                    }
                    else
                    {
                        _logger.Warning($"Will retry last request... Retry count = {retryCount}");
                    }

                }

            }

        }



        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Guards only the lazy load of DefaultThumbnailData.
        /// </summary>
        private static object _lock = new object();


        /// <summary>
        /// Returns an empty string for a blank URL. A URL with no '/', or with no file name or
        /// extension, is returned unchanged.
        /// </summary>
        string GetSharePointThumbnailUrl(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return string.Empty;
            }

            var lastPathSeperator = imageUrl.LastIndexOf('/');

            if (lastPathSeperator < 0)
            {
                return imageUrl;
            }

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(imageUrl);
            var extension = Path.GetExtension(imageUrl);
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension) || string.IsNullOrWhiteSpace(extension))
            {
                return imageUrl;
            }

            var sb = new StringBuilder(imageUrl.Substring(0, lastPathSeperator + 1));

            // Remove(0, 1) drops the extension's dot, so "photo.png" maps to "_t/photo_png.jpg".
            sb.AppendFormat("_t/{0}_{1}.jpg", fileNameWithoutExtension, extension.Remove(0, 1));

            return sb.ToString();

        }

        /// <summary>
        /// Returns an empty string when the item has no File; otherwise returns the encoded
        /// server-relative URL ready for REST requests.
        /// </summary>
        public string GetFileRelativeUrl(SPListItem listItem)
        {
            if (listItem.File == null)
            {
                return string.Empty;
            }

            return EncodeDataForRESTRequest(listItem.File.ServerRelativeUrl);
        }
    }
}
