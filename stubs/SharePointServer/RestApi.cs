// Stand-in for a SharePoint site, written from the add-on's calls: the REST API under /_api that
// ListsViewsService, FilesFoldersService, FileStreamService and RESTServiceBase call - lists by base
// type with views and root folder, a list, its fields and items (paged with __next), an item,
// getitems with a CAML query, a folder's parent, properties and files, a file's bytes
// (openbinarystream), and contextinfo with a form digest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    internal sealed class HttpError : Exception
    {
        public HttpError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }
        public string Code { get; }
    }

    internal sealed class ApiReply
    {
        public int Status = 200;
        public JObject Json;
        public byte[] Bytes;
        public string ContentType;
    }

    internal sealed class Segment
    {
        public string Name;
        /// <summary>What stood in the parentheses, with quotes removed, or null when none.</summary>
        public string Argument;
        public bool HasArgument => Argument != null;
    }

    internal sealed class RestApi
    {
        private const int DefaultPageSize = 100;

        private readonly Site _site;
        private readonly string _baseUrl;
        private readonly string _method;
        private readonly List<KeyValuePair<string, string>> _query;
        private readonly string _body;
        private readonly int _formDigestTimeoutSeconds;

        public RestApi(Site site, string baseUrl, string method, List<KeyValuePair<string, string>> query, string body, int formDigestTimeoutSeconds)
        {
            _formDigestTimeoutSeconds = formDigestTimeoutSeconds;
            _site = site;
            _baseUrl = baseUrl;
            _method = method;
            _query = query;
            _body = body;
        }

        private string Arg(string name)
        {
            foreach (var pair in _query)
            {
                if (string.Equals(pair.Key.TrimStart('$'), name, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            }
            return null;
        }

        private Shape RequestShape => Shape.Parse(Arg("select"), Arg("expand"));

        // ---- routing --------------------------------------------------------------------------

        public ApiReply Handle(string apiPath)
        {
            var segments = ParseSegments(apiPath);
            if (segments.Count == 0)
                throw NotFound();

            var first = segments[0].Name.ToLowerInvariant();
            if (first == "contextinfo" && segments.Count == 1)
            {
                RequireMethod("POST");
                return Reply(ContextInfo());
            }
            if (first != "web" || segments.Count < 2)
                throw NotFound();

            var second = segments[1];
            switch (second.Name.ToLowerInvariant())
            {
                case "lists":
                    return Lists(segments.Skip(1).ToList());
                case "getfolderbyserverrelativeurl":
                    return Folder(second.Argument, segments.Skip(2).ToList());
                case "getfilebyserverrelativeurl":
                    return FileRequest(second.Argument, segments.Skip(2).ToList());
                default:
                    throw NotFound();
            }
        }

        private ApiReply Lists(List<Segment> segments)
        {
            var lists = segments[0];
            if (!lists.HasArgument)
            {
                if (segments.Count != 1)
                    throw NotFound();
                RequireMethod("GET");
                var shape = RequestShape;
                var filter = Filter(Arg("filter"));
                return Reply(Json.Many(_site.Lists.Where(filter).Select(l => ListEntity(l, shape))));
            }

            var list = FindList(lists.Argument);
            if (segments.Count == 1)
            {
                RequireMethod("GET");
                return Reply(Json.One(ListEntity(list, RequestShape)));
            }

            var part = segments[1];
            switch (part.Name.ToLowerInvariant())
            {
                case "fields":
                    RequireMethod("GET");
                    return Reply(Json.Many(list.Fields.Select(f => FieldEntity(f, RequestShape))));
                case "getitems":
                    RequireMethod("POST");
                    return Reply(GetItems(list));
                case "items":
                    RequireMethod("GET");
                    if (!part.HasArgument)
                        return Reply(PagedItems(list));
                    var item = list.Items.FirstOrDefault(i => i.Id.ToString() == part.Argument.Trim())
                               ?? throw new HttpError(404, "-2147024809, System.ArgumentException", "Item does not exist. It may have been deleted by another user.");
                    // Any path below a single item, such as a sub-resource of that item, gives 404
                    // here, whereas real SharePoint serves such item sub-resources.
                    if (segments.Count == 2)
                        return Reply(Json.One(ItemEntity(item, RequestShape)));
                    break;
            }
            throw NotFound();
        }

        private ApiReply Folder(string url, List<Segment> rest)
        {
            RequireMethod("GET");
            var folder = FindFolder(url) ?? throw FolderNotFound();
            // Only parentfolder, properties and files are served under a folder, and a bare folder
            // URL with nothing after it gives 404, whereas real SharePoint returns the SP.Folder
            // itself and serves more sub-resources.
            if (rest.Count == 1)
            {
                switch (rest[0].Name.ToLowerInvariant())
                {
                    case "parentfolder":
                        var parent = ParentOf(folder) ?? throw FolderNotFound();
                        return Reply(Json.One(FolderEntity(parent, RequestShape)));
                    case "properties":
                        return Reply(Json.One(PropertiesEntity(folder)));
                    case "files":
                        return Reply(Json.Many(FilesOf(folder).Select(f => FileEntity(f, RequestShape))));
                }
            }
            throw NotFound();
        }

        private ApiReply FileRequest(string url, List<Segment> rest)
        {
            RequireMethod("GET");
            var path = FindFile(url) ?? throw FileNotFound(url);
            // Only openbinarystream is served for a file. A bare file URL gives 404 and so does
            // $value, whereas real SharePoint returns the SP.File entity for the first and the
            // file's bytes for the second.
            if (rest.Count == 1 && rest[0].Name.Equals("openbinarystream", StringComparison.OrdinalIgnoreCase))
                return new ApiReply { Bytes = System.IO.File.ReadAllBytes(path), ContentType = "application/octet-stream" };
            throw NotFound();
        }

        // ---- replies --------------------------------------------------------------------------

        private JObject ContextInfo()
        {
            // The digest is random, and nothing in this class records it or ties it to a user or a
            // time, unlike the form digest a real site issues and later validates.
            var digest = new byte[64];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(digest);
            var value = "0x" + BitConverter.ToString(digest).Replace("-", string.Empty) + "," +
                        DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " -0000";
            return Json.One(new JObject
            {
                ["GetContextWebInformation"] = new JObject
                {
                    ["__metadata"] = new JObject { ["type"] = "SP.ContextWebInformation" },
                    ["FormDigestTimeoutSeconds"] = _formDigestTimeoutSeconds,
                    ["FormDigestValue"] = value,
                    ["LibraryVersion"] = "16.0.0.0",
                    ["SiteFullUrl"] = _baseUrl,
                    ["SupportedSchemaVersions"] = new JObject
                    {
                        ["__metadata"] = new JObject { ["type"] = "Collection(Edm.String)" },
                        ["results"] = new JArray("14.0.0.0", "15.0.0.0")
                    },
                    ["WebFullUrl"] = _baseUrl
                }
            });
        }

        /// <summary>Items by ID, $top at a time (100 by default); __next leads to the page after.</summary>
        private JObject PagedItems(SiteList list)
        {
            // $skiptoken is read only for its p_ID number, and items are always ordered by ID. A
            // $orderby is passed on into the __next link but never applied here, whereas real
            // SharePoint pages in the requested order.
            int top = int.TryParse(Arg("top"), out var t) && t >= 0 ? t : DefaultPageSize;
            int after = 0;
            var skipToken = Arg("skiptoken") ?? string.Empty;
            var fromToken = Regex.Match(skipToken, @"p_ID=(\d+)", RegexOptions.IgnoreCase);
            if (fromToken.Success)
                after = int.Parse(fromToken.Groups[1].Value);

            var shape = RequestShape;
            var remaining = list.Items.Where(i => i.Id > after).OrderBy(i => i.Id).ToList();
            var page = remaining.Take(top).ToList();
            string next = null;
            if (remaining.Count > page.Count && page.Count > 0)
            {
                var query = new StringBuilder();
                query.Append("%24skiptoken=").Append(Uri.EscapeDataString("Paged=TRUE&p_ID=" + page.Last().Id));
                query.Append("&%24top=").Append(top);
                foreach (var pair in _query)
                {
                    var key = pair.Key.TrimStart('$').ToLowerInvariant();
                    if (key == "skiptoken" || key == "top")
                        continue;
                    query.Append('&').Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value ?? string.Empty));
                }
                next = _baseUrl + "/_api/" + Json.Escape(ListId(list)) + "/Items?" + query;
            }
            return Json.Many(page.Select(i => ItemEntity(i, shape)), next);
        }

        /// <summary>POST getitems: {'query': {'ViewXml': ..., 'FolderServerRelativeUrl': ...}}.</summary>
        private JObject GetItems(SiteList list)
        {
            JObject body;
            try
            {
                body = JObject.Parse(string.IsNullOrWhiteSpace(_body) ? "{}" : _body);
            }
            catch (Exception ex)
            {
                throw BadRequest("Invalid JSON. " + ex.Message);
            }
            var query = body["query"] as JObject ?? throw BadRequest("The parameter query does not exist in method GetItems.");
            var viewXml = Unescape((string)query["ViewXml"]);
            var folderUrl = Unescape((string)query["FolderServerRelativeUrl"]);

            CamlQuery caml;
            try
            {
                caml = CamlQuery.Parse(viewXml);
            }
            catch (Exception ex)
            {
                throw BadRequest("Cannot complete this action. Invalid CAML: " + ex.Message);
            }

            var folder = string.IsNullOrEmpty(folderUrl) ? list.RootUrl : Site.NormalizeUrl(folderUrl);
            if (!string.Equals(folder, list.RootUrl, StringComparison.OrdinalIgnoreCase) &&
                !list.Items.Any(i => i.IsFolder && string.Equals(i.Url, folder, StringComparison.OrdinalIgnoreCase)))
                throw FolderNotFound();

            var shape = RequestShape;
            return Json.Many(caml.Apply(list.ItemsInScope(folder, caml.RecursiveAll)).Select(i => ItemEntity(i, shape)));
        }

        // The add-on writes a quote inside the JSON string as %27.
        private static string Unescape(string value)
        {
            return value?.Replace("%27", "'");
        }

        // ---- entities -------------------------------------------------------------------------

        private static string ListId(SiteList list)
        {
            return "Web/Lists(guid'" + list.Id + "')";
        }

        private JObject ListEntity(SiteList list, Shape shape)
        {
            // LastItemDeletedDate carries the list's creation time here, not the time of the last
            // deletion as on a real list. Only a handful of SP.List properties are sent at all.
            return new Entity(shape, _baseUrl, ListId(list), "SP.List")
                .Nav("RootFolder", s => FolderEntity(RootFolderOf(list), s))
                .Nav("Views", s => Json.Results(list.Views.Select(v => ViewEntity(v, s))))
                .Add("BaseTemplate", list.BaseTemplate)
                .Add("Id", list.Id)
                .Add("ItemCount", list.Items.Count)
                .Add("LastItemDeletedDate", list.Created)
                .Add("LastItemModifiedDate", list.LastItemModified)
                .Add("Title", list.Title)
                .Value;
        }

        private JObject ViewEntity(SiteView view, Shape shape)
        {
            return new Entity(shape, _baseUrl, ListId(view.List) + "/Views(guid'" + view.Id + "')", "SP.View")
                .Add("Hidden", view.Hidden)
                .Add("Id", view.Id)
                .Add("ListViewXml", view.ListViewXml)
                .Add("Title", view.Title)
                .Value;
        }

        private JObject FieldEntity(SiteField field, Shape shape)
        {
            return new Entity(shape, _baseUrl, ListId(field.List) + "/Fields(guid'" + field.Id + "')", "SP.Field")
                .Add("InternalName", field.InternalName)
                .Add("Title", field.Title)
                .Value;
        }

        private JObject ItemEntity(SiteItem item, Shape shape)
        {
            var entity = new Entity(shape, _baseUrl, ListId(item.List) + "/Items(" + item.Id + ")", item.List.ItemTypeName)
                .Nav("File", s => item.IsFile ? FileEntity(FileRef.Of(item), s) : null)
                .Nav("Folder", s => item.IsFolder ? FolderEntity(FolderRef.Of(item), s) : null);

            // SharePoint sends Id right after FileSystemObjectType; FileStreamService relies on it.
            entity.Add("FileSystemObjectType", item.IsFolder ? 1 : 0)
                .Add("Id", item.Id)
                .Add("Title", item.Title);
            foreach (var field in item.Custom.Properties())
            {
                var definition = item.List.Fields.FirstOrDefault(f => f.InternalName == field.Name);
                entity.Add(definition?.EntityPropertyName ?? field.Name, field.Value);
            }
            entity.Add("Modified", item.Modified)
                .Add("Created", item.Created)
                .Add("GUID", item.Guid)
                .AddIfNamed("EncodedAbsUrl", _baseUrl + Json.Escape(item.Url));
            return entity.Value;
        }

        private JObject FileEntity(FileRef file, Shape shape)
        {
            var info = new FileInfo(file.DiskPath);
            var item = file.Item;
            // Level is always 1, which is Published, since this stub keeps no draft or check-out
            // state; a real file can report other levels.
            return new Entity(shape, _baseUrl, "Web/GetFileByServerRelativeUrl('" + Quote(file.Url) + "')", "SP.File")
                .Nav("Author", s => UserEntity(item?.Author ?? _site.DefaultAuthor, s))
                .Nav("ListItemAllFields", s => item == null ? null : ItemEntity(item, s))
                .Nav("ModifiedBy", s => UserEntity(item?.Editor ?? _site.DefaultAuthor, s))
                .Add("Length", info.Length.ToString())
                .Add("Level", 1)
                .Add("Name", info.Name)
                .Add("ServerRelativeUrl", file.Url)
                .Add("TimeCreated", item?.Created ?? Site.Earliest(info))
                .Add("TimeLastModified", item?.Modified ?? Site.Trim(info.LastWriteTimeUtc))
                .Add("Title", item?.Title)
                .Value;
        }

        private JObject FolderEntity(FolderRef folder, Shape shape)
        {
            return new Entity(shape, _baseUrl, "Web/GetFolderByServerRelativeUrl('" + Quote(folder.Url) + "')", "SP.Folder")
                .Add("ItemCount", folder.ItemCount)
                .Add("Name", folder.Name)
                .Add("ServerRelativeUrl", folder.Url)
                .Add("TimeCreated", folder.Created)
                .Add("TimeLastModified", folder.Modified)
                .Value;
        }

        private JObject PropertiesEntity(FolderRef folder)
        {
            // Only the two vti timestamps are sent, whereas a real folder's property bag holds
            // many more entries.
            return new Entity(Shape.All, _baseUrl, "Web/GetFolderByServerRelativeUrl('" + Quote(folder.Url) + "')/Properties", "SP.PropertyValues")
                .Add("vti_x005f_timecreated", folder.Created)
                .Add("vti_x005f_timelastmodified", folder.Modified)
                .Value;
        }

        private JObject UserEntity(string title, Shape shape)
        {
            // A user here has only a Title, with no Id, LoginName or Email as a real SP.User
            // carries.
            return new Entity(shape, _baseUrl, null, "SP.User")
                .Add("Title", title)
                .Value;
        }

        // ---- folders and files on disk --------------------------------------------------------

        private sealed class FolderRef
        {
            public string Url;
            public string Name;
            public string DiskPath;
            public int ItemCount;
            public DateTime Created;
            public DateTime Modified;

            public static FolderRef Of(SiteItem item)
            {
                var info = new DirectoryInfo(item.DiskPath);
                return new FolderRef
                {
                    Url = item.Url,
                    Name = item.Name,
                    DiskPath = item.DiskPath,
                    ItemCount = Site.VisibleEntries(info).Count(),
                    Created = item.Created,
                    Modified = item.Modified
                };
            }
        }

        private sealed class FileRef
        {
            public string Url;
            public string DiskPath;
            public SiteItem Item;

            public static FileRef Of(SiteItem item)
            {
                return new FileRef { Url = item.Url, DiskPath = item.DiskPath, Item = item };
            }
        }

        private FolderRef RootFolderOf(SiteList list)
        {
            var folder = new FolderRef
            {
                Url = list.RootUrl,
                Name = list.Name,
                Created = list.Created
            };
            if (list.IsLibrary)
            {
                var info = new DirectoryInfo(list.DiskPath);
                folder.DiskPath = list.DiskPath;
                folder.ItemCount = Site.VisibleEntries(info).Count();
                folder.Modified = Site.Trim(info.LastWriteTimeUtc);
            }
            else
            {
                folder.ItemCount = list.Items.Count;
                folder.Modified = Site.Trim(new FileInfo(list.DiskPath).LastWriteTimeUtc);
            }
            return folder;
        }

        private FolderRef FindFolder(string url)
        {
            if (url == null)
                throw BadRequest("A server-relative URL is required.");
            var list = _site.ListForUrl(url, out var relative);
            if (list == null)
                return null;
            if (relative.Length == 0)
                return RootFolderOf(list);
            var item = _site.FindItemByUrl(url);
            return item != null && item.IsFolder ? FolderRef.Of(item) : null;
        }

        /// <summary>The disk path of a library file (thumbnails in "_t" too), or null.</summary>
        private string FindFile(string url)
        {
            if (url == null)
                throw BadRequest("A server-relative URL is required.");
            var list = _site.ListForUrl(url, out var relative);
            if (list == null || !list.IsLibrary || relative.Length == 0)
                return null;
            var path = Resolve(list, relative);
            return path != null && System.IO.File.Exists(path) ? path : null;
        }

        /// <summary>The disk path of a library-relative URL, matching names without regard to case.</summary>
        private static string Resolve(SiteList list, string relative)
        {
            var path = list.DiskPath;
            foreach (var part in relative.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || !Directory.Exists(path))
                    return null;
                var entry = Directory.GetFileSystemEntries(path).Select(Path.GetFileName)
                    .OrderBy(n => n == part ? 0 : 1)
                    .FirstOrDefault(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return null;
                path = Path.Combine(path, entry);
            }
            return path;
        }

        private FolderRef ParentOf(FolderRef folder)
        {
            var slash = folder.Url.LastIndexOf('/');
            // A list's root folder has no parent here, so its parentfolder request gives 404,
            // whereas real SharePoint returns the web's root folder.
            return slash > 0 ? FindFolder(folder.Url.Substring(0, slash)) : null;
        }

        private IEnumerable<FileRef> FilesOf(FolderRef folder)
        {
            if (folder.DiskPath == null || !Directory.Exists(folder.DiskPath))
                return Enumerable.Empty<FileRef>();
            return new DirectoryInfo(folder.DiskPath).GetFiles()
                .Where(f => !Site.IsHiddenName(f.Name))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f =>
                {
                    var url = folder.Url + "/" + f.Name;
                    return new FileRef { Url = url, DiskPath = f.FullName, Item = _site.FindItemByUrl(url) };
                })
                .ToList();
        }

        // ---- helpers --------------------------------------------------------------------------

        private SiteList FindList(string argument)
        {
            var id = ParseGuid(argument);
            return _site.FindList(id) ?? throw new HttpError(404, "-1, System.ArgumentException",
                       "List '" + id + "' does not exist at site with URL '" + _baseUrl + "'.");
        }

        private static Guid ParseGuid(string argument)
        {
            var text = (argument ?? string.Empty).Trim();
            if (text.StartsWith("guid", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            if (!Guid.TryParse(text.Trim('\'', ' '), out var id))
                throw BadRequest("The expression \"" + argument + "\" is not a valid GUID.");
            return id;
        }

        /// <summary>$filter on lists: clauses "BaseType eq N" and "Hidden eq true|false" joined by "and".</summary>
        private static Func<SiteList, bool> Filter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return l => true;
            // Only BaseType and Hidden, each compared with eq and joined by and, are understood.
            // Any other filter, such as or, ne or a test on Title, gives 400 here, where real
            // SharePoint evaluates it.
            var tests = new List<Func<SiteList, bool>>();
            foreach (var clause in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(clause.Trim(), @"^(\w+)\s+eq\s+(\w+)$", RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw BadRequest("The query is not valid: " + clause);
                var property = match.Groups[1].Value;
                var literal = match.Groups[2].Value;
                switch (property.ToLowerInvariant())
                {
                    case "basetype": tests.Add(l => l.BaseType.ToString() == literal); break;
                    case "hidden": tests.Add(l => string.Equals(l.Hidden ? "true" : "false", literal, StringComparison.OrdinalIgnoreCase)); break;
                    default: throw BadRequest("The field or property '" + property + "' does not exist.");
                }
            }
            return l => tests.All(t => t(l));
        }

        private void RequireMethod(string method)
        {
            if (!string.Equals(_method, method, StringComparison.OrdinalIgnoreCase))
                throw new HttpError(405, "-1, Microsoft.SharePoint.Client.ClientServiceException", "The HTTP method '" + _method + "' cannot be used to access the resource.");
        }

        private static string Quote(string url)
        {
            return url.Replace("'", "''");
        }

        private static ApiReply Reply(JObject json)
        {
            return new ApiReply { Json = json };
        }

        private static HttpError NotFound(string message = "The resource was not found.")
        {
            return new HttpError(404, "-1, Microsoft.SharePoint.Client.ResourceNotFoundException", message);
        }

        private static HttpError FolderNotFound()
        {
            return new HttpError(404, "-2147024894, System.IO.FileNotFoundException", "File Not Found.");
        }

        private static HttpError FileNotFound(string url)
        {
            return new HttpError(404, "-2130575338, Microsoft.SharePoint.SPException", "The file " + url + " does not exist.");
        }

        private static HttpError BadRequest(string message)
        {
            return new HttpError(400, "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", message);
        }

        /// <summary>
        /// Splits "web/GetFolderByServerRelativeUrl('/a/b')/files" into segments; an argument in
        /// quotes may hold '/' and ')' and doubles a quote to write one.
        /// </summary>
        internal static List<Segment> ParseSegments(string path)
        {
            var segments = new List<Segment>();
            int i = 0;
            while (i < path.Length)
            {
                if (path[i] == '/')
                {
                    i++;
                    continue;
                }
                var name = new StringBuilder();
                while (i < path.Length && path[i] != '/' && path[i] != '(')
                    name.Append(path[i++]);
                var segment = new Segment { Name = name.ToString() };
                if (i < path.Length && path[i] == '(')
                {
                    i++;
                    var argument = new StringBuilder();
                    bool quoted = false;
                    while (i < path.Length)
                    {
                        var c = path[i];
                        if (quoted)
                        {
                            if (c == '\'')
                            {
                                if (i + 1 < path.Length && path[i + 1] == '\'')
                                {
                                    argument.Append('\'');
                                    i += 2;
                                    continue;
                                }
                                quoted = false;
                                i++;
                                continue;
                            }
                            argument.Append(c);
                            i++;
                            continue;
                        }
                        if (c == '\'')
                        {
                            quoted = true;
                            i++;
                            continue;
                        }
                        if (c == ')')
                        {
                            i++;
                            break;
                        }
                        argument.Append(c);
                        i++;
                    }
                    segment.Argument = argument.ToString();
                }
                segments.Add(segment);
            }
            return segments;
        }
    }
}
