using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
    [ServiceConfiguration(typeof(IFileStreamService))]
    public class FileStreamService : RESTServiceBase, IFileStreamService
    {
        private IListsViewsService _spListsService;
        private IFilesFoldersService _spFilesFoldersService;

        public FileStreamService()
        {
            _spListsService = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IListsViewsService>();
            _spFilesFoldersService = EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IFilesFoldersService>();


        }
        public Stream GetFileSteam(string relativeUrl)
        {
            return OpenDirectFile(relativeUrl);
        }

        /// <summary>
        /// Returns the select clause first and the expand clause second; callers depend on that
        /// order.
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

        public string GetListItemJsonData(SPListItem item)
        {

            var parentList = item.ParentList;
            SPListView selectedView = null;
            if (item.selectedView == null)
            {
                // Without a selected view the list's first view is used; an empty Views collection
                // throws here.
                selectedView = item.ParentList.Views.First();
            }
            else
            {
                selectedView = item.selectedView;
            }


            var restRequest = new EPiServer.ConnectForSharePoint.Rest.Requests.RestJsonRequest(String.Format( "/_api/web/lists(guid'{0}')/getitems", parentList.Id), "POST");


            var sb = new StringBuilder("{ 'query' : {'__metadata': { 'type': 'SP.CamlQuery' }, ");

            // Every field plus MetaInfo is requested, with Properties="true", whatever fields the
            // view itself lists.
            string itemViewXML = selectedView.ListViewXml.Replace("<ViewFields>", "<ViewFields Properties=\"true\">  <FieldRef Name=\"*\" /> <FieldRef Name=\"MetaInfo\" />");

            // RecursiveAll lets the ID filter match an item inside subfolders, not only at the
            // list root.
            itemViewXML = itemViewXML.Replace("<View ", "<View Scope=\"RecursiveAll\" ");



            string itemViewXMLWithIDFilter;

            // A view with a <Query> element gets the ID filter inserted right after the opening
            // tag; one with only a self-closing <Query /> has it replaced by a full element. If
            // neither form appears, no filter is added.
            if (itemViewXML.Contains("<Query>") == true)
            {
                itemViewXMLWithIDFilter = (itemViewXML.Replace("<Query>", "<Query><Where><Eq><FieldRef Name=\"ID\"/><Value Type =\"Lookup\">" + item.Id + "</Value></Eq></Where>"));
            } else
            {
                itemViewXMLWithIDFilter = (itemViewXML.Replace("<Query />", "<Query><Where><Eq><FieldRef Name=\"ID\"/><Value Type =\"Lookup\">" + item.Id + "</Value></Eq></Where></Query>"));
            }

            sb.AppendFormat("'ViewXml': '{0}'", EncodeDataForCAMLQuery(itemViewXMLWithIDFilter));

            sb.Append(",'DatesInUtc': 'true'");
            sb.Append(" } }");

            var json = SendRequest(restRequest, sb.ToString());

            // The first item's "Id" key, when it directly follows "FileSystemObjectType":0, is
            // renamed to "IDDD" in the raw JSON text; consumers must read that key. Only that
            // exact character sequence is matched.
            json = json.Replace("\"FileSystemObjectType\":0,\"Id\"", "\"FileSystemObjectType\":0,\"IDDD\"");


            return json;

        }

        MemoryStream OpenDirectFile(string fileRelativeUrl)
        {
            // Any failure after all retries is swallowed and reported as null; callers must check
            // for null.
            try
            {
                return OpenDirectFileWithRetry(fileRelativeUrl);
            }
            catch
            {
                return null;
            }
        }

        MemoryStream OpenDirectFileWithRetry(string fileRelativeUrl)
        {

            int retryCount = 0;
            int maxRetryCount = 3;

            while (true)
            {

                try
                {

                    var req = new RestJsonRequest(string.Format("/_api/Web/GetFileByServerRelativeUrl('{0}')/openbinarystream", fileRelativeUrl));

                    var queryParameters = new System.Collections.Specialized.NameValueCollection();
                    queryParameters.Add("binaryStringResponseBody", "true");


                    MemoryStream memory = new MemoryStream();
                    using (var response = GetResponseStream(req, queryParameters: queryParameters))
                    {
                        response.CopyTo(memory);
                        response.Flush();

                    }
                    // The stream is rewound so callers read from the start rather than from the
                    // end left by CopyTo.
                    memory.Seek(0, SeekOrigin.Begin);
                    return memory;
                }
                catch (Exception ex)
                {
                    retryCount += 1;

                    // Allows four attempts in total: the first try plus three retries. The loop
                    // has no delay between attempts.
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

        private static object _lock = new object();


        string GetSharePointThumbnailUrl(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return string.Empty;
            }

            var lastPathSeperator = imageUrl.LastIndexOf('/');

            // A value without '/' has no folder part to place "_t" under, so it is returned
            // unchanged.
            if (lastPathSeperator < 0)
            {
                return imageUrl;
            }

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(imageUrl);
            var extension = Path.GetExtension(imageUrl);
            // Names with no stem or no extension have no thumbnail form and are returned as given.
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension) || string.IsNullOrWhiteSpace(extension))
            {
                return imageUrl;
            }

            var sb = new StringBuilder(imageUrl.Substring(0, lastPathSeperator + 1));

            // Builds the thumbnail path in the "_t" subfolder with the extension folded into the
            // name, e.g. "/lib/photo.png" becomes "/lib/_t/photo_png.jpg".
            sb.AppendFormat("_t/{0}_{1}.jpg", fileNameWithoutExtension, extension.Remove(0, 1));

            return sb.ToString();

        }

        public string GetFileRelativeUrl(SPListItem listItem)
        {
            // Items without a file, such as folders, yield an empty string.
            if (listItem.File == null)
            {
                return string.Empty;
            }

            return EncodeDataForRESTRequest(listItem.File.ServerRelativeUrl);
        }
    }
}
