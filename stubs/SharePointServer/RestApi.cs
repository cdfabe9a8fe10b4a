// Stand-in for a SharePoint site, written from the add-on's calls: the REST API under /_api that
// ListsViewsService, FilesFoldersService, FileStreamService and RESTServiceBase call - lists by base
// type with views and root folder, a list, its views, root folder, fields and items (paged with
// __next), an item with its File or Folder, getitems with a CAML query, a folder with its parent,
// properties and files, a file's bytes (openbinarystream), and contextinfo with a form digest.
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
        private readonly string _user;

        public RestApi(Site site, string baseUrl, string method, List<KeyValuePair<string, string>> query, string body, string user)
        {
            _site = site;
            _baseUrl = baseUrl;
            _method = method;
            _query = query;
            _body = body;
            _user = user;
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
                case "views":
                    RequireMethod("GET");
                    if (part.HasArgument)
                    {
                        var view = list.Views.FirstOrDefault(v => v.Id == ParseGuid(part.Argument)) ?? throw NotFound("View does not exist.");
                        return Reply(Json.One(ViewEntity(view, RequestShape)));
                    }
                    return Reply(Json.Many(list.Views.Select(v => ViewEntity(v, RequestShape))));
                case "rootfolder":
                    RequireMethod("GET");
                    return Reply(Json.One(FolderEntity(RootFolderOf(list), RequestShape)));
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
                    if (segments.Count == 2)
                        return Reply(Json.One(ItemEntity(item, RequestShape)));
                    switch (segments[2].Name.ToLowerInvariant())
                    {
                        case "file":
                            if (!item.IsFile)
                                throw FileNotFound(item.Url);
                            return Reply(Json.One(FileEntity(FileRef.Of(item), RequestShape)));
                        case "folder":
                            if (!item.IsFolder)
                                throw FolderNotFound();
                            return Reply(Json.One(FolderEntity(FolderRef.Of(item), RequestShape)));
                    }
                    break;
            }
            throw NotFound();
        }

        private ApiReply Folder(string url, List<Segment> rest)
        {
            RequireMethod("GET");
            var folder = FindFolder(url) ?? throw FolderNotFound();
            if (rest.Count == 0)
                return Reply(Json.One(FolderEntity(folder, RequestShape)));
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
                    case "folders":
                        return Reply(Json.Many(SubfoldersOf(folder).Select(f => FolderEntity(f, RequestShape))));
                }
            }
            throw NotFound();
        }

        private ApiReply FileRequest(string url, List<Segment> rest)
        {
            RequireMethod("GET");
            var file = FindFile(url) ?? throw FileNotFound(url);
            if (rest.Count == 0)
                return Reply(Json.One(FileEntity(file, RequestShape)));
            if (rest.Count == 1)
            {
                var name = rest[0].Name.ToLowerInvariant();
                if (name == "openbinarystream" || name == "$value")
                    return new ApiReply { Bytes = System.IO.File.ReadAllBytes(file.DiskPath), ContentType = "application/octet-stream" };
                if (name == "listitemallfields" && file.Item != null)
                    return Reply(Json.One(ItemEntity(file.Item, RequestShape)));
            }
            throw NotFound();
        }

        // ---- replies --------------------------------------------------------------------------

        private JObject ContextInfo()
        {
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
                    ["FormDigestTimeoutSeconds"] = 1800,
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
            int top = int.TryParse(Arg("top"), out var t) && t >= 0 ? t : DefaultPageSize;
            int after = 0;
            var skipToken = Arg("skiptoken") ?? string.Empty;
            var fromToken = Regex.Match(skipToken, @"p_ID=(\d+)", RegexOptions.IgnoreCase);
            if (fromToken.Success)
                after = int.Parse(fromToken.Groups[1].Value);
            else if (int.TryParse(Arg("p_ID"), out var loose))
                after = loose;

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
                    if (key == "skiptoken" || key == "top" || key == "p_id")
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

            List<SiteItem> items;
            try
            {
                items = caml.Apply(list.ItemsInScope(folder, caml.Scope)).ToList();
            }
            catch (FormatException ex)
            {
                throw BadRequest(ex.Message);
            }
            var shape = RequestShape;
            return Json.Many(items.Select(i => ItemEntity(i, shape)));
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

        private string Link(string id)
        {
            return _baseUrl + "/_api/" + Json.Escape(id);
        }

        private JObject ListEntity(SiteList list, Shape shape)
        {
            var id = ListId(list);
            var defaultView = list.Views.FirstOrDefault(v => v.DefaultView) ?? list.Views.FirstOrDefault();
            return new Entity(shape, _baseUrl, id, "SP.List", "\"1\"")
                .Nav("FirstUniqueAncestorSecurableObject", Link(id + "/FirstUniqueAncestorSecurableObject"))
                .Nav("RoleAssignments", Link(id + "/RoleAssignments"))
                .Nav("ContentTypes", Link(id + "/ContentTypes"))
                .Nav("DefaultView", Link(id + "/DefaultView"), s => defaultView == null ? null : ViewEntity(defaultView, s))
                .Nav("EventReceivers", Link(id + "/EventReceivers"))
                .Nav("Fields", Link(id + "/Fields"), s => Json.Results(list.Fields.Select(f => FieldEntity(f, s))))
                .Nav("Forms", Link(id + "/Forms"))
                .Nav("InformationRightsManagementSettings", Link(id + "/InformationRightsManagementSettings"))
                .Nav("Items", Link(id + "/Items"), s => Json.Results(list.Items.Select(i => ItemEntity(i, s))))
                .Nav("ParentWeb", Link(id + "/ParentWeb"))
                .Nav("RootFolder", Link(id + "/RootFolder"), s => FolderEntity(RootFolderOf(list), s))
                .Nav("UserCustomActions", Link(id + "/UserCustomActions"))
                .Nav("Views", Link(id + "/Views"), s => Json.Results(list.Views.Select(v => ViewEntity(v, s))))
                .Nav("WorkflowAssociations", Link(id + "/WorkflowAssociations"))
                .Add("AllowContentTypes", true)
                .Add("BaseTemplate", list.BaseTemplate)
                .Add("BaseType", list.BaseType)
                .Add("ContentTypesEnabled", false)
                .Add("Created", list.Created)
                .Add("DefaultContentApprovalWorkflowId", Guid.Empty)
                .Add("Description", list.Description)
                .Add("Direction", "none")
                .Add("DocumentTemplateUrl", list.IsLibrary ? list.RootUrl + "/Forms/template.dotx" : null)
                .Add("DraftVersionVisibility", 0)
                .Add("EnableAttachments", !list.IsLibrary)
                .Add("EnableFolderCreation", list.IsLibrary)
                .Add("EnableMinorVersions", false)
                .Add("EnableModeration", false)
                .Add("EnableVersioning", list.IsLibrary)
                .Add("EntityTypeName", list.EntityTypeName)
                .Add("ForceCheckout", false)
                .Add("HasExternalDataSource", false)
                .Add("Hidden", list.Hidden)
                .Add("Id", list.Id)
                .Add("ImageUrl", list.IsLibrary ? "/_layouts/15/images/itdl.png?rev=23" : "/_layouts/15/images/itgen.png?rev=23")
                .Add("IrmEnabled", false)
                .Add("IrmExpire", false)
                .Add("IrmReject", false)
                .Add("IsApplicationList", false)
                .Add("IsCatalog", false)
                .Add("IsPrivate", false)
                .Add("ItemCount", list.Items.Count)
                .Add("LastItemDeletedDate", list.Created)
                .Add("LastItemModifiedDate", list.LastItemModified)
                .Add("ListItemEntityTypeFullName", list.ItemTypeName)
                .Add("MultipleDataList", false)
                .Add("NoCrawl", false)
                .Add("ParentWebUrl", "/")
                .Add("ServerTemplateCanCreateFolders", list.IsLibrary)
                .Add("TemplateFeatureId", Site.MakeGuid("template", list.BaseTemplate))
                .Add("Title", list.Title)
                .Value;
        }

        private JObject ViewEntity(SiteView view, Shape shape)
        {
            var id = ListId(view.List) + "/Views(guid'" + view.Id + "')";
            var xml = view.ListViewXml;
            return new Entity(shape, _baseUrl, id, "SP.View")
                .Nav("ViewFields", Link(id + "/ViewFields"))
                .Add("Aggregations", null)
                .Add("AggregationsStatus", null)
                .Add("BaseViewId", "1")
                .Add("ContentTypeId", new JObject { ["__metadata"] = new JObject { ["type"] = "SP.ContentTypeId" }, ["StringValue"] = "0x" })
                .Add("DefaultView", view.DefaultView)
                .Add("DefaultViewForContentType", false)
                .Add("EditorModified", false)
                .Add("Formats", null)
                .Add("Hidden", view.Hidden)
                .Add("HtmlSchemaXml", xml)
                .Add("Id", view.Id)
                .Add("ImageUrl", view.List.IsLibrary ? "/_layouts/15/images/dlicon.png?rev=23" : "/_layouts/15/images/generic.png?rev=23")
                .Add("IncludeRootFolder", false)
                .Add("ViewJoins", null)
                .Add("JSLink", "clienttemplates.js")
                .Add("ListViewXml", xml)
                .Add("Method", null)
                .Add("MobileDefaultView", view.DefaultView)
                .Add("MobileView", true)
                .Add("ModerationType", null)
                .Add("OrderedView", false)
                .Add("Paged", true)
                .Add("PersonalView", false)
                .Add("ViewProjectedFields", null)
                .Add("ViewQuery", view.Query)
                .Add("ReadOnlyView", false)
                .Add("RequiresClientIntegration", false)
                .Add("RowLimit", view.RowLimit)
                .Add("Scope", view.ScopeValue)
                .Add("ServerRelativeUrl", view.ServerRelativeUrl)
                .Add("StyleId", null)
                .Add("Threaded", false)
                .Add("Title", view.Title)
                .Add("Toolbar", string.Empty)
                .Add("ToolbarTemplateName", null)
                .Add("ViewType", "HTML")
                .Add("ViewData", null)
                .Value;
        }

        private JObject FieldEntity(SiteField field, Shape shape)
        {
            var id = ListId(field.List) + "/Fields(guid'" + field.Id + "')";
            var type = "SP.Field";
            switch (field.TypeAsString)
            {
                case "Text": type = "SP.FieldText"; break;
                case "Note": type = "SP.FieldMultiLineText"; break;
                case "Number": type = "SP.FieldNumber"; break;
                case "DateTime": type = "SP.FieldDateTime"; break;
                case "User": type = "SP.FieldUser"; break;
                case "URL": type = "SP.FieldUrl"; break;
                case "Choice": type = "SP.FieldChoice"; break;
                case "MultiChoice": type = "SP.FieldMultiChoice"; break;
                case "Lookup": type = "SP.FieldLookup"; break;
                case "Computed": type = "SP.FieldComputed"; break;
                case "Guid": type = "SP.FieldGuid"; break;
            }
            var schema = string.Format("<Field Type=\"{0}\" DisplayName=\"{1}\" Name=\"{2}\" StaticName=\"{2}\" ID=\"{{{3}}}\" SourceID=\"{{{4}}}\" />",
                field.TypeAsString, System.Security.SecurityElement.Escape(field.Title), field.InternalName, field.Id, field.List.Id);
            var entity = new Entity(shape, _baseUrl, id, type)
                .Nav("DescriptionResource", Link(id + "/DescriptionResource"))
                .Nav("TitleResource", Link(id + "/TitleResource"))
                .Add("AutoIndexed", false)
                .Add("CanBeDeleted", !field.FromBaseType)
                .Add("ClientSideComponentId", Guid.Empty)
                .Add("ClientSideComponentProperties", null)
                .Add("CustomFormatter", null)
                .Add("DefaultFormula", null)
                .Add("DefaultValue", null)
                .Add("Description", string.Empty)
                .Add("Direction", "none")
                .Add("EnforceUniqueValues", false)
                .Add("EntityPropertyName", field.EntityPropertyName)
                .Add("Filterable", true)
                .Add("FromBaseType", field.FromBaseType)
                .Add("Group", field.FromBaseType ? (field.Hidden ? "_Hidden" : "Base Columns") : "Custom Columns")
                .Add("Hidden", field.Hidden)
                .Add("Id", field.Id)
                .Add("Indexed", field.InternalName == "ID")
                .Add("InternalName", field.InternalName)
                .Add("JSLink", "clienttemplates.js")
                .Add("ReadOnlyField", field.ReadOnly)
                .Add("Required", false)
                .Add("SchemaXml", schema)
                .Add("Scope", field.List.RootUrl)
                .Add("Sealed", field.FromBaseType)
                .Add("ShowInFiltersPane", 0)
                .Add("Sortable", true)
                .Add("StaticName", field.InternalName)
                .Add("Title", field.Title)
                .Add("FieldTypeKind", field.FieldTypeKind)
                .Add("TypeAsString", field.TypeAsString)
                .Add("TypeDisplayName", field.TypeAsString)
                .Add("TypeShortDescription", field.TypeAsString)
                .Add("ValidationFormula", null)
                .Add("ValidationMessage", null);
            if (field.Choices != null)
            {
                entity.Add("EditFormat", 0)
                    .Add("FillInChoice", false)
                    .Add("Mappings", null)
                    .Add("Choices", new JObject
                    {
                        ["__metadata"] = new JObject { ["type"] = "Collection(Edm.String)" },
                        ["results"] = new JArray(field.Choices)
                    });
            }
            return entity.Value;
        }

        private JObject ItemEntity(SiteItem item, Shape shape)
        {
            var id = ListId(item.List) + "/Items(" + item.Id + ")";
            var entity = new Entity(shape, _baseUrl, id, item.List.ItemTypeName, "\"1\"")
                .Nav("FirstUniqueAncestorSecurableObject", Link(id + "/FirstUniqueAncestorSecurableObject"))
                .Nav("RoleAssignments", Link(id + "/RoleAssignments"))
                .Nav("AttachmentFiles", Link(id + "/AttachmentFiles"))
                .Nav("ContentType", Link(id + "/ContentType"))
                .Nav("GetDlpPolicyTip", Link(id + "/GetDlpPolicyTip"))
                .Nav("FieldValuesAsHtml", Link(id + "/FieldValuesAsHtml"))
                .Nav("FieldValuesAsText", Link(id + "/FieldValuesAsText"))
                .Nav("FieldValuesForEdit", Link(id + "/FieldValuesForEdit"))
                .Nav("File", Link(id + "/File"), s => item.IsFile ? FileEntity(FileRef.Of(item), s) : null)
                .Nav("Folder", Link(id + "/Folder"), s => item.IsFolder ? FolderEntity(FolderRef.Of(item), s) : null)
                .Nav("LikedByInformation", Link(id + "/LikedByInformation"))
                .Nav("ParentList", Link(id + "/ParentList"), s => ListEntity(item.List, s))
                .Nav("Properties", Link(id + "/Properties"))
                .Nav("Versions", Link(id + "/Versions"));
            if (shape.Expand.ContainsKey("Author"))
                entity.Nav("Author", Link(id + "/Author"), s => UserEntity(item.Author, s));
            if (shape.Expand.ContainsKey("Editor"))
                entity.Nav("Editor", Link(id + "/Editor"), s => UserEntity(item.Editor, s));

            // SharePoint sends Id right after FileSystemObjectType; FileStreamService relies on it.
            entity.Add("FileSystemObjectType", item.IsFolder ? 1 : 0)
                .Add("Id", item.Id)
                .Add("ServerRedirectedEmbedUri", null)
                .Add("ServerRedirectedEmbedUrl", string.Empty)
                .Add("ContentTypeId", item.ContentTypeId)
                .Add("Title", item.Title);
            foreach (var field in item.Custom.Properties())
            {
                var definition = item.List.Fields.FirstOrDefault(f => f.InternalName == field.Name);
                entity.Add(definition?.EntityPropertyName ?? field.Name, field.Value);
            }
            entity.Add("ID", item.Id)
                .Add("Modified", item.Modified)
                .Add("Created", item.Created)
                .Add("AuthorId", UserId(item.Author))
                .Add("EditorId", UserId(item.Editor))
                .Add("OData__UIVersionString", "1.0")
                .Add("Attachments", false)
                .Add("GUID", item.Guid)
                .AddIfNamed("EncodedAbsUrl", _baseUrl + Json.Escape(item.Url))
                .AddIfNamed("FileLeafRef", item.Name)
                .AddIfNamed("FileRef", item.Url)
                .AddIfNamed("FileDirRef", item.ParentUrl)
                .AddIfNamed("FSObjType", item.IsFolder ? "1" : "0")
                .AddIfNamed("UniqueId", item.UniqueId)
                .AddIfNamed("File_x0020_Size", item.IsFile ? item.Length.ToString() : null);
            return entity.Value;
        }

        private JObject FileEntity(FileRef file, Shape shape)
        {
            var id = "Web/GetFileByServerRelativeUrl('" + Quote(file.Url) + "')";
            var info = new FileInfo(file.DiskPath);
            var item = file.Item;
            var uniqueId = item?.UniqueId ?? Site.MakeGuid(_site.Seed, "file", file.Url);
            var author = item?.Author ?? _site.DefaultAuthor;
            var editor = item?.Editor ?? _site.DefaultAuthor;
            return new Entity(shape, _baseUrl, id, "SP.File")
                .Nav("Author", Link(id + "/Author"), s => UserEntity(author, s))
                .Nav("CheckedOutByUser", Link(id + "/CheckedOutByUser"))
                .Nav("EffectiveInformationRightsManagementSettings", Link(id + "/EffectiveInformationRightsManagementSettings"))
                .Nav("InformationRightsManagementSettings", Link(id + "/InformationRightsManagementSettings"))
                .Nav("ListItemAllFields", Link(id + "/ListItemAllFields"), s => item == null ? null : ItemEntity(item, s))
                .Nav("LockedByUser", Link(id + "/LockedByUser"))
                .Nav("ModifiedBy", Link(id + "/ModifiedBy"), s => UserEntity(editor, s))
                .Nav("Properties", Link(id + "/Properties"))
                .Nav("VersionEvents", Link(id + "/VersionEvents"))
                .Nav("Versions", Link(id + "/Versions"))
                .Add("CheckInComment", string.Empty)
                .Add("CheckOutType", 2)
                .Add("ContentTag", "{" + uniqueId.ToString().ToUpperInvariant() + "},1,1")
                .Add("CustomizedPageStatus", 0)
                .Add("ETag", "\"{" + uniqueId.ToString().ToUpperInvariant() + "},1\"")
                .Add("Exists", true)
                .Add("IrmEnabled", false)
                .Add("Length", info.Length.ToString())
                .Add("Level", 1)
                .Add("LinkingUri", null)
                .Add("LinkingUrl", string.Empty)
                .Add("MajorVersion", 1)
                .Add("MinorVersion", 0)
                .Add("Name", info.Name)
                .Add("ServerRelativeUrl", file.Url)
                .Add("TimeCreated", item?.Created ?? Site.Earliest(info))
                .Add("TimeLastModified", item?.Modified ?? Site.Trim(info.LastWriteTimeUtc))
                .Add("Title", item?.Title)
                .Add("UIVersion", 512)
                .Add("UIVersionLabel", "1.0")
                .Add("UniqueId", uniqueId)
                .Value;
        }

        private JObject FolderEntity(FolderRef folder, Shape shape)
        {
            var id = "Web/GetFolderByServerRelativeUrl('" + Quote(folder.Url) + "')";
            return new Entity(shape, _baseUrl, id, "SP.Folder")
                .Nav("Files", Link(id + "/Files"), s => Json.Results(FilesOf(folder).Select(f => FileEntity(f, s))))
                .Nav("ListItemAllFields", Link(id + "/ListItemAllFields"), s => folder.Item == null ? null : ItemEntity(folder.Item, s))
                .Nav("ParentFolder", Link(id + "/ParentFolder"), s => { var parent = ParentOf(folder); return parent == null ? null : FolderEntity(parent, s); })
                .Nav("Properties", Link(id + "/Properties"), s => PropertiesEntity(folder))
                .Nav("StorageMetrics", Link(id + "/StorageMetrics"))
                .Nav("Folders", Link(id + "/Folders"), s => Json.Results(SubfoldersOf(folder).Select(f => FolderEntity(f, s))))
                .Add("Exists", true)
                .Add("IsWOPIEnabled", false)
                .Add("ItemCount", folder.ItemCount)
                .Add("Name", folder.Name)
                .Add("ProgID", null)
                .Add("ServerRelativeUrl", folder.Url)
                .Add("TimeCreated", folder.Created)
                .Add("TimeLastModified", folder.Modified)
                .Add("UniqueId", folder.UniqueId)
                .Add("WelcomePage", string.Empty)
                .Value;
        }

        private JObject PropertiesEntity(FolderRef folder)
        {
            var id = "Web/GetFolderByServerRelativeUrl('" + Quote(folder.Url) + "')/Properties";
            var subfolders = SubfoldersOf(folder).Count();
            var list = folder.List;
            var properties = new JObject
            {
                ["__metadata"] = new JObject { ["id"] = id, ["uri"] = Link(id), ["type"] = "SP.PropertyValues" },
                ["vti_x005f_timecreated"] = Json.Date(folder.Created),
                ["vti_x005f_timelastmodified"] = Json.Date(folder.Modified),
                ["vti_x005f_nexttolasttimemodified"] = Json.Date(folder.Modified),
                ["vti_x005f_dirlateststamp"] = Json.Date(folder.Modified),
                ["vti_x005f_folderitemcount"] = folder.ItemCount - subfolders,
                ["vti_x005f_foldersubfolderitemcount"] = subfolders,
                ["vti_x005f_hassubdirs"] = subfolders > 0 ? "true" : "false",
                ["vti_x005f_isbrowsable"] = "true",
                ["vti_x005f_isexecutable"] = "false",
                ["vti_x005f_isscriptable"] = "false",
                ["vti_x005f_level"] = 1,
                ["vti_x005f_metainfoversion"] = 1,
                ["vti_x005f_modifiedby"] = _site.DefaultAuthor,
                ["vti_x005f_replid"] = "rid:{" + folder.UniqueId.ToString().ToUpperInvariant() + "}",
                ["vti_x005f_rtag"] = "rt:" + folder.UniqueId.ToString().ToUpperInvariant() + "@00000000001",
                ["vti_x005f_etag"] = "\"{" + folder.UniqueId.ToString().ToUpperInvariant() + "},1\"",
                ["vti_x005f_docstoretype"] = 1,
                ["ContentTypeId"] = folder.Item?.ContentTypeId ?? "0x0120"
            };
            if (list != null)
            {
                properties["vti_x005f_listname"] = "{" + list.Id.ToString().ToUpperInvariant() + "}";
                properties["vti_x005f_listbasetype"] = list.BaseType;
                properties["vti_x005f_listservertemplate"] = list.BaseTemplate;
                properties["vti_x005f_listtitle"] = list.Title;
                properties["vti_x005f_listenableversioning"] = list.IsLibrary ? "true" : "false";
                properties["vti_x005f_listenableminorversions"] = "false";
                properties["vti_x005f_listenablemoderation"] = "false";
                properties["vti_x005f_listrequirecheckout"] = "false";
                properties["vti_x005f_candeleteversion"] = "true";
            }
            if (folder.Item != null)
                properties["vti_x005f_parentid"] = "{" + Site.MakeGuid(_site.Seed, "parent", folder.Item.ParentUrl).ToString().ToUpperInvariant() + "}";
            return properties;
        }

        private JObject UserEntity(string title, Shape shape)
        {
            var userId = UserId(title);
            var id = "Web/GetUserById(" + userId + ")";
            var login = !string.IsNullOrEmpty(_user) && Site.UserTitle(_user) == title ? _user : title;
            return new Entity(shape, _baseUrl, id, "SP.User")
                .Nav("Groups", Link(id + "/Groups"))
                .Add("Id", userId)
                .Add("IsHiddenInUI", false)
                .Add("LoginName", login.Contains("@") ? "i:0#.f|membership|" + login : "i:0#.w|" + login)
                .Add("Title", title)
                .Add("PrincipalType", 1)
                .Add("Email", login.Contains("@") ? login : string.Empty)
                .Add("IsEmailAuthenticationGuestUser", false)
                .Add("IsShareByEmailGuestUser", false)
                .Add("IsSiteAdmin", userId == 1)
                .Add("UserId", new JObject
                {
                    ["__metadata"] = new JObject { ["type"] = "SP.UserIdInfo" },
                    ["NameId"] = Site.MakeGuid("user", title).ToString("N").Substring(0, 16),
                    ["NameIdIssuer"] = "urn:office:idp:activedirectory"
                })
                .Value;
        }

        private int UserId(string title)
        {
            if (string.Equals(title, _site.DefaultAuthor, StringComparison.OrdinalIgnoreCase))
                return 1;
            return 10 + BitConverter.ToUInt16(Site.MakeGuid("user", title).ToByteArray(), 0) % 9000;
        }

        // ---- folders and files on disk --------------------------------------------------------

        private sealed class FolderRef
        {
            public string Url;
            public string Name;
            public SiteList List;
            public SiteItem Item;
            public string DiskPath;
            public int ItemCount;
            public DateTime Created;
            public DateTime Modified;
            public Guid UniqueId;

            public static FolderRef Of(SiteItem item)
            {
                var info = new DirectoryInfo(item.DiskPath);
                return new FolderRef
                {
                    Url = item.Url,
                    Name = item.Name,
                    List = item.List,
                    Item = item,
                    DiskPath = item.DiskPath,
                    ItemCount = VisibleEntries(info).Count(),
                    Created = item.Created,
                    Modified = item.Modified,
                    UniqueId = item.UniqueId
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

        private static IEnumerable<FileSystemInfo> VisibleEntries(DirectoryInfo dir)
        {
            return dir.Exists
                ? dir.GetFileSystemInfos().Where(e => !Site.IsHiddenName(e.Name) && !(e is DirectoryInfo && e.Name.Equals("Forms", StringComparison.OrdinalIgnoreCase)))
                : Enumerable.Empty<FileSystemInfo>();
        }

        private FolderRef RootFolderOf(SiteList list)
        {
            var folder = new FolderRef
            {
                Url = list.RootUrl,
                Name = list.Name,
                List = list,
                Created = list.Created,
                UniqueId = Site.MakeGuid(_site.Seed, "rootfolder", list.Name)
            };
            if (list.IsLibrary)
            {
                var info = new DirectoryInfo(list.DiskPath);
                folder.DiskPath = list.DiskPath;
                folder.ItemCount = VisibleEntries(info).Count();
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
            url = Site.NormalizeUrl(url);
            if (url == "/")
                return new FolderRef { Url = "/", Name = string.Empty, ItemCount = _site.Lists.Count(l => l.IsLibrary) + 1, Created = _site.Created, Modified = _site.Created, UniqueId = Site.MakeGuid(_site.Seed, "webroot") };
            if (string.Equals(url, "/Lists", StringComparison.OrdinalIgnoreCase))
                return new FolderRef { Url = "/Lists", Name = "Lists", ItemCount = _site.Lists.Count(l => !l.IsLibrary), Created = _site.Created, Modified = _site.Created, UniqueId = Site.MakeGuid(_site.Seed, "lists") };

            var list = _site.ListForUrl(url, out var relative);
            if (list == null)
                return null;
            if (relative.Length == 0)
                return RootFolderOf(list);
            if (!list.IsLibrary)
                return null;

            var path = Resolve(list, relative, out var canonical);
            if (path == null || !Directory.Exists(path))
                return null;
            var item = _site.FindItemByUrl(canonical);
            if (item != null)
                return FolderRef.Of(item);
            var info = new DirectoryInfo(path);
            return new FolderRef
            {
                Url = canonical,
                Name = info.Name,
                List = list,
                DiskPath = path,
                ItemCount = info.GetFileSystemInfos().Count(e => !e.Name.StartsWith(".", StringComparison.Ordinal)),
                Created = Site.Earliest(info),
                Modified = Site.Trim(info.LastWriteTimeUtc),
                UniqueId = Site.MakeGuid(_site.Seed, "folder", canonical)
            };
        }

        private FileRef FindFile(string url)
        {
            if (url == null)
                throw BadRequest("A server-relative URL is required.");
            var list = _site.ListForUrl(url, out var relative);
            if (list == null || !list.IsLibrary || relative.Length == 0)
                return null;
            var path = Resolve(list, relative, out var canonical);
            if (path == null || !System.IO.File.Exists(path))
                return null;
            return new FileRef { Url = canonical, DiskPath = path, Item = _site.FindItemByUrl(canonical) };
        }

        /// <summary>The disk path of a library-relative URL, matching names without regard to case.</summary>
        private static string Resolve(SiteList list, string relative, out string canonical)
        {
            var path = list.DiskPath;
            canonical = list.RootUrl;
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
                canonical += "/" + entry;
            }
            return path;
        }

        private FolderRef ParentOf(FolderRef folder)
        {
            if (folder.Url == "/")
                return null;
            var slash = folder.Url.LastIndexOf('/');
            return FindFolder(slash <= 0 ? "/" : folder.Url.Substring(0, slash));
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

        private IEnumerable<FolderRef> SubfoldersOf(FolderRef folder)
        {
            if (folder.Url == "/")
                return _site.Lists.Where(l => l.IsLibrary).Select(RootFolderOf).Concat(new[] { FindFolder("/Lists") }).ToList();
            if (string.Equals(folder.Url, "/Lists", StringComparison.OrdinalIgnoreCase))
                return _site.Lists.Where(l => !l.IsLibrary).Select(RootFolderOf).ToList();
            if (folder.DiskPath == null || !Directory.Exists(folder.DiskPath))
                return Enumerable.Empty<FolderRef>();
            return new DirectoryInfo(folder.DiskPath).GetDirectories()
                .Where(d => !Site.IsHiddenName(d.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => FindFolder(folder.Url + "/" + d.Name))
                .Where(f => f != null)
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

        /// <summary>$filter on lists: clauses "Property eq|ne value" joined by "and".</summary>
        private static Func<SiteList, bool> Filter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return l => true;
            var tests = new List<Func<SiteList, bool>>();
            foreach (var clause in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(clause.Trim(), @"^\(?\s*(\w+)\s+(eq|ne)\s+(.+?)\s*\)?$", RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw BadRequest("The query is not valid: " + clause);
                var property = match.Groups[1].Value;
                var negate = match.Groups[2].Value.Equals("ne", StringComparison.OrdinalIgnoreCase);
                var literal = match.Groups[3].Value.Trim();
                Func<SiteList, string> value;
                switch (property.ToLowerInvariant())
                {
                    case "basetype": value = l => l.BaseType.ToString(); break;
                    case "basetemplate": value = l => l.BaseTemplate.ToString(); break;
                    case "hidden": value = l => l.Hidden ? "true" : "false"; break;
                    case "title": value = l => l.Title; break;
                    case "id": value = l => l.Id.ToString(); break;
                    case "itemcount": value = l => l.Items.Count.ToString(); break;
                    default: throw BadRequest("The field or property '" + property + "' does not exist.");
                }
                if (literal.StartsWith("guid'", StringComparison.OrdinalIgnoreCase))
                    literal = literal.Substring(4);
                literal = literal.Trim('\'').Replace("''", "'");
                tests.Add(l => string.Equals(value(l), literal, StringComparison.OrdinalIgnoreCase) != negate);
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
