/*
 * Reads SharePoint lists, views, list items and field definitions through REST endpoints under
 * /_api/web and turns the JSON replies into the SP model objects. Each public method builds a
 * RestJsonRequest from a path, a verb and query options, sends it through the base class's
 * SendRequest or SendRequestWithRetry, and hands the reply string to a Build method that
 * deserializes it and runs the mapper fields over it. Built items point back to their parent list,
 * and any mapped folder or file points back to its item. Paging is split in two: GetPagedItems
 * returns the first page plus the next-page link through an out parameter, and a caller passes
 * that link to GetNextPagedItems for each following page.
 */
using EPiServer.ConnectForSharePoint.Mappers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest.Models;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
    /// <summary>
    /// List and View service implementation using a REST web service
    /// </summary>
    [ServiceConfiguration(ServiceType = typeof(IListsViewsService))]
    public class ListsViewsService : RESTServiceBase, IListsViewsService
    {
        /// <summary>
        /// The mappers are internal fields rather than locals, so code in the same assembly can
        /// swap one after construction; the constructor fills all six with the default mapper
        /// types.
        /// </summary>
        internal Mappers.IMapper<JsonListItem.D, SPListItem> _itemMapper;
        internal Mappers.IMapper<JsonList.D, SPList> _listMapper;
        internal Mappers.IMapper<JsonView.D, SPListView> _viewMapper;
        internal Mappers.IMapper<JsonFolder.D, SPFolder> _folderMapper;
        internal Mappers.IMapper<JsonFile.D, SPFile> _fileMapper;
        internal Mappers.IMapper<JsonFieldItem.D, SPFieldItem> _fieldMapper;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ListsViewsService()
        {
            _listMapper   = new SPListMapper();
            _viewMapper   = new SPViewMapper();
            _folderMapper = new SPFolderMapper();
            _fileMapper   = new SPFileMapper();
            _itemMapper   = new SPListItemMapper();
            _fieldMapper  = new SPFieldItemMapper();
        }

        /// <summary>
        /// Retrieves all lists of a specified type (document list, image list, etc)
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SPList> GetLists(int baseType)
        {
            // The filter keeps only lists of the given base type that are not hidden, and the
            // expand option brings view ids and root folder data into the same reply so BuildList
            // can fill them. For baseType 1 the filter reads "filter=BaseType eq 1 and Hidden eq
            // false".
            var request = new RestJsonRequest("/_api/web/lists", "GET", GetListExpandQuery(), $"filter=BaseType eq {baseType} and Hidden eq false");

            return BuildLists(SendRequestWithRetry(request, null, null, false));
        }

        /// <summary>
        /// Returns the list with the given id.
        /// </summary>
        /// <param name="listId"></param>
        /// <returns></returns>
        public SPList GetList(string listId)
        {
            // listId is placed inside a guid'...' literal, so it has to be a GUID string.
            var request = new RestJsonRequest($"/_api/web/lists(guid'{listId}')", "GET", GetListExpandQuery());

            var result = Deserialize<JsonList>(SendRequest(request));

            // A reply that deserializes to null gives a null list rather than an exception.
            if (result == null)
                return null;

            return BuildList(result.d);
        }

        /// <summary>
        ///  Gets all the items in the list.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public IEnumerable<SPListItem> GetAllItems(SPList list)
        {
            // paged is false, so the count of 256 is not used and no top or skiptoken option is
            // sent; the reply's next-page link is never read here.
            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/items", "GET", GetItemExpandQuery(false, false, 256));

            return BuildListItems(SendRequest(request), list);
        }

        /// <summary>
        ///  Gets the first page of items in the list, using the row limit of the view as page size.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="view"></param>
        /// <param name="folder"></param>
        /// <param name="nextUri"></param>
        /// <returns></returns>
        public IEnumerable<SPListItem> GetPagedItems(SPList list, SPListView view, SPFolder folder, out string nextUri)
        {
            // The view XML is parsed as a document, so LoadXml throws if ListViewXml is not
            // well-formed XML.
            XmlDocument xmlview = new XmlDocument();
            xmlview.LoadXml(view.ListViewXml);

            XmlNodeList rowTags = xmlview.GetElementsByTagName("RowLimit");
            // 256 is the page size when the view has no RowLimit element; otherwise the first
            // RowLimit's text sets it, e.g. <RowLimit>30</RowLimit> makes the query end in
            // "skiptoken=Paged=TRUE&$top=30".
            int pageSize = 256;
            if (rowTags != null && rowTags.Count > 0 )
                int.TryParse(rowTags[0].InnerText , out pageSize);

            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/items", "GET", GetItemExpandQuery(false, true, pageSize));

            return BuildPagedListItems(SendRequestWithRetry(request, null, null, true), list, out nextUri);
        }

        public IEnumerable<SPListItem> GetNextPagedItems(SPList list, string Uri, out string nextUri)
        {
            // The next-page link is absolute, so everything before "/_api" is cut off and the path
            // is resolved against the configured site. A link without "/_api" makes IndexOf return
            // -1, and Substring then throws ArgumentOutOfRangeException.
            int startLocation = Uri.IndexOf("/_api");
            string uri = Uri.Substring(startLocation);

            // No expand options are passed because the next-page link already carries the query
            // options of the first request.
            var request = new RestJsonRequest(uri);

            return BuildPagedListItems(SendRequestWithRetry(request, null, null, true), list, out nextUri);
        }

        /// <summary>
        ///  Gets the items in the list based off of the view query passed in.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="viewQuery"></param>
        /// <returns></returns>
        public IEnumerable<SPListItem> GetItems(SPList list, string viewQuery)
        {
            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/getitems", "POST", GetItemExpandQuery(true, false, 256));

            // The CAML query goes in a JSON body typed as SP.CamlQuery; the view XML is encoded
            // before it is placed inside the single-quoted ViewXml string.
            StringBuilder query = new StringBuilder("{ 'query' : {'__metadata': { 'type': 'SP.CamlQuery' }, ");
            query.AppendFormat("'ViewXml': '{0}'", EncodeDataForCAMLQuery(viewQuery));
            query.Append(" } }");

            // getitems is a POST endpoint, so the body is sent with isPostRequest set.
            return BuildListItems(SendRequest(request, body: query.ToString(), isPostRequest: true), list);
        }

        /// <summary>
        /// Gets all folders from the target list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public IEnumerable<SPListItem> GetAllFolders(SPList list, SPListView view)
        {

            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/getitems", "POST", GetItemExpandQuery(true, false, 256));

            StringBuilder content = new StringBuilder("{ 'query' : {'__metadata': { 'type': 'SP.CamlQuery' }, ");

            // ViewFields are stripped first, so the select list from GetItemExpandQuery decides
            // which fields come back.
            content.AppendFormat("'ViewXml': '{0}'", EncodeDataForCAMLQuery(GetListViewXmlWithoutViewFields(view)));
            // The query starts at the list's root folder, so RootFolder must already be set on the
            // list, as BuildList does when the root folder was expanded.
            content.AppendFormat(",'FolderServerRelativeUrl': '{0}'", EncodeDataForCAMLQuery(list.RootFolder.ServerRelativeUrl));
            content.Append(",'DatesInUtc': 'true'");
            content.Append(" } }");

            // Adds a filter on content types starting with 0x0120, the folder content type, so
            // only folder items are returned. This only takes effect if the view XML contains a
            // literal "<Query>" tag; a view with an empty or absent Query element is sent
            // unfiltered. A view's own Where is kept, joined to the filter with And.
            string strContent = content.ToString();
            strContent = strContent.Contains("<Where>")
                ? strContent.Replace("<Where>", "<Where><And><BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type =\"ContentTypeId\">0x0120</Value></BeginsWith>").Replace("</Where>", "</And></Where>")
                : strContent.Replace("<Query>", "<Query><Where><BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type =\"ContentTypeId\">0x0120</Value></BeginsWith></Where>");
            // The RecursiveAll scope makes the query descend into subfolders at every depth. It
            // only matches when the tag is written "<View " followed by attributes, so a bare
            // "<View>" keeps its default scope.
            strContent = strContent.Replace("<View ", "<View Scope=\"RecursiveAll\" ");

            return BuildListItems(SendRequest(request, body: strContent, isPostRequest: true), list);
        }

        /// <summary>
        /// Same body as GetAllFolders but with no folder filter and no recursive scope, and rooted
        /// at the given folder's server-relative URL, so it returns that folder's direct contents
        /// as filtered by the view.
        /// </summary>
        public IEnumerable<SPListItem> GetItems(SPList list, SPListView view, SPFolder folder)
        {
            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/getitems", "POST", GetItemExpandQuery(true, false, 256));

            StringBuilder content = new StringBuilder("{ 'query' : {'__metadata': { 'type': 'SP.CamlQuery' }, ");
            content.AppendFormat("'ViewXml': '{0}'", EncodeDataForCAMLQuery(GetListViewXmlWithoutViewFields(view)));
            content.AppendFormat(",'FolderServerRelativeUrl': '{0}'", EncodeDataForCAMLQuery(folder.ServerRelativeUrl));
            content.Append(",'DatesInUtc': 'true'");
            content.Append(" } }");

            return BuildListItems(SendRequest(request, body: content.ToString(), isPostRequest: true), list);
        }

        /// <summary>
        /// Returns the target list item from the target list.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="listItemId"></param>
        /// <returns></returns>
        public SPListItem GetListItem(SPList list, string listItemId)
        {
            // listItemId goes unquoted into items(...), so it must be the numeric item id.
            var request = new RestJsonRequest($"/_api/web/lists(guid'{list.Id}')/items({listItemId})", "GET", GetItemExpandQuery(false, false, 256));

            var result = Deserialize<JsonListItem>(SendRequestWithRetry(request, null, null, false));

            if (result == null)
                return null;

            return BuildListItem(result.d, list);
        }

        /// <summary>
        /// Used in conjunction with the list item URIs to get more intellegent results.
        /// </summary>
        /// <param name="getVideoInfo"></param>
        /// <param name="paged"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private static string[] GetItemExpandQuery(bool getVideoInfo, bool paged = false, int count = 256)
        {
            StringBuilder sb = new StringBuilder();
            // The File/ and Folder/ fields in the select only come back because the expand option
            // names File and Folder; BuildListItem maps both of them.
            sb.Append("select=Id,GUID,Created,Modified,FileSystemObjectType,Title,EncodedAbsUrl");
            if (getVideoInfo)
            {
                // The video set fields are added only for the getitems calls, which pass true.
                sb.Append(",VideoSetShowDownloadLink,VideoSetShowEmbedLink");
            }
            sb.Append(",File/Name,File/Length,File/Level,File/ServerRelativeUrl,File/TimeCreated,File/TimeLastModified");
            sb.Append(",Folder/Name,Folder/ItemCount,Folder/ServerRelativeUrl,Folder/TimeCreated,Folder/TimeLastModified");

            var expandStr = "expand=File/Name,Folder/Name";

            // The third entry holds two options joined by "&", with "$top" written in full. For
            // count 30 it is "skiptoken=Paged=TRUE&$top=30"; when paged is false count is ignored.
            if (paged)
                return new[] { sb.ToString(), expandStr, "skiptoken=Paged=TRUE&$top=" + count };
            else
                return new[] { sb.ToString(), expandStr };
        }

        /// <summary>
        /// Used in conjunction with the list URIs to get more intellegent results.
        /// </summary>
        /// <returns></returns>
        private static string GetListExpandQuery()
        {
            // Expanding Views and RootFolder is what lets BuildList set list.Views and
            // list.RootFolder; without it both stay null.
            return "expand=Views/Id,RootFolder/Title";
        }

        /// <summary>
        ///  Remove ViewFields from ViewXML snippet
        /// </summary>
        /// <returns></returns>
        private string GetListViewXmlWithoutViewFields(SPListView view)
        {
            var xmlstring = view.ListViewXml;

            // Only the first ViewFields block is removed, matched case-insensitively.
            // "<View><ViewFields><FieldRef Name='Title'/></ViewFields><Query/></View>" becomes
            // "<View><Query/></View>". A self-closing "<ViewFields/>" matches neither search and
            // stays in place.
            var startIndex = xmlstring.IndexOf("<ViewFields>", StringComparison.InvariantCultureIgnoreCase);
            var endIndex = xmlstring.IndexOf("</ViewFields>", StringComparison.InvariantCultureIgnoreCase);
            var lengthOfEnd = "</ViewFields>".Length; 
            if (startIndex >= 0 && endIndex >= 0)
            {
                // The removed length runs from the opening tag to the end of the closing tag, so
                // the closing tag's own length is added to the gap between the two indexes.
                xmlstring = xmlstring.Remove(startIndex, endIndex - startIndex + lengthOfEnd);
            }

            return xmlstring;
        }

        public Dictionary<string, SPFieldItem> GetFieldItemDictionary(Guid ListID)
        {
            // An empty id returns an empty dictionary without sending a request.
            if (ListID.Equals(Guid.Empty))
                return new Dictionary<string, SPFieldItem>();

            var url = string.Format("/_api/web/lists(guid'{0}')/fields", ListID);
            var request = new RestJsonRequest(url, "GET", null);

            var listfieldItems = BuildListFieldItems(SendRequestWithRetry(request, null, null, true));
            var result = new Dictionary<string, SPFieldItem>();
            foreach (var field in listfieldItems)
            {
                // Entries are keyed by InternalName with the default case-sensitive comparer; a
                // second field with the same internal name makes Add throw ArgumentException.
                result.Add(field.InternalName, field);
            }

            return result;
        }

        /// <summary>
        /// An empty or null reply yields an empty sequence rather than a deserialization attempt.
        /// </summary>
        private IEnumerable<SPFieldItem> BuildListFieldItems(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return Enumerable.Empty<SPFieldItem>();
            }

            var result = Deserialize<JsonFieldItemCollection>(responseString);

            return BuildListFieldItems(result);
        }

        /// <summary>
        /// This is an iterator, so mapping runs only when the result is enumerated;
        /// GetFieldItemDictionary enumerates it once, straight away.
        /// </summary>
        private IEnumerable<SPFieldItem> BuildListFieldItems(JsonFieldItemCollection jsonResult)
        {
            if (jsonResult == null)
            {
                yield break;
            }

            foreach (var json in jsonResult.d.results)
            {
                yield return BuildListFieldItem(json);
            }
        }
        private SPFieldItem BuildListFieldItem(JsonFieldItem.D jsonResult)
        {
            var pair = _fieldMapper.Map(jsonResult);

            return pair;
        }

        /// <summary>
        /// The string overload screens out empty replies and delegates to the iterator overload,
        /// which does the mapping.
        /// </summary>
        private IEnumerable<SPListItem> BuildListItems(string responseString, SPList parentList)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return Enumerable.Empty<SPListItem>();
            }

            var result = Deserialize<JsonListItemCollection>(responseString);

            return BuildListItems(result, parentList);
        }

        /// <summary>
        ///  Deserializes a page of list items and returns the link to the next page
        /// </summary>
        /// <param name="responseString"></param>
        /// <param name="parentList"></param>
        /// <param name="nextUri"></param>
        /// <returns></returns>
        private IEnumerable<SPListItem> BuildPagedListItems(string responseString, SPList parentList, out string nextUri)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                nextUri = null;
                return Enumerable.Empty<SPListItem>();
            }

            var result = Deserialize<JsonListItemCollection>(responseString);
            // The next link is read from the deserialized page before any item is mapped; an empty
            // reply sets nextUri to null, which tells the caller there is no further page.
            nextUri = result.d.__next;

            return BuildListItems(result, parentList);
        }

        /// <summary>
        /// Mapping is deferred until the caller enumerates, and each new enumeration maps the JSON
        /// again, producing new SPListItem objects, so references from one pass do not match
        /// objects from another.
        /// </summary>
        private IEnumerable<SPListItem> BuildListItems(JsonListItemCollection jsonResult, SPList parentList)
        {
            if (jsonResult == null)
            {
                yield break;
            }

            foreach (var json in jsonResult.d.results)
            {
                yield return BuildListItem(json, parentList);
            }
        }

        private SPListItem BuildListItem(JsonListItem.D jsonResult, SPList parentList)
        {
            // When the item mapper returns null, the folder and file are skipped and null is
            // returned for that item.
            var item = _itemMapper.Map(jsonResult);

            if (item != null)
            {
                item.ParentList = parentList;

                // The folder and the file are each attached only when their mapper returns an
                // object, and each gets a back-reference to the item so either side can be reached
                // from the other.
                var folder = _folderMapper.Map(jsonResult.Folder);

                if (folder != null)
                {
                    folder.ListItem = item;
                    item.Folder = folder;
                }

                var file = _fileMapper.Map(jsonResult.File);

                if (file != null)
                {
                    file.ListItem = item;
                    item.File = file;
                }
            }

            return item;
        }


        /// <summary>
        /// An empty reply yields no lists; otherwise the collection is deserialized and mapped
        /// lazily by the overload below.
        /// </summary>
        private IEnumerable<SPList> BuildLists(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return Enumerable.Empty<SPList>();
            }

            var result = Deserialize<JsonListCollection>(responseString);

            return BuildLists(result);
        }

        private IEnumerable<SPList> BuildLists(JsonListCollection jsonResult)
        {
            if (jsonResult == null)
            {
                yield break;
            }

            foreach (var json in jsonResult.d.results)
            {
                yield return BuildList(json);
            }
        }

        private SPList BuildList(JsonList.D jsonList)
        {
            var list = _listMapper.Map(jsonList);

            if (list != null)
            {
                // Views and RootFolder are null unless the request expanded them, and they are
                // left null in that case rather than mapped from missing data.
                list.Views = jsonList.Views != null ? _viewMapper.MapList(jsonList.Views.results) : null;
                list.RootFolder = jsonList.RootFolder != null ? _folderMapper.Map(jsonList.RootFolder) : null;
            }

            return list;
        }
    }
}
