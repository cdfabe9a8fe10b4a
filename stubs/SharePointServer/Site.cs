// Stand-in for a SharePoint site, written from the add-on's calls: the site as read from a folder.
// Each subfolder is a document library (its folders and files are the library's folders and files),
// each JSON file is a generic list (an array of items, each an object of field values). An optional
// "_site.json" adds list settings (title, template, hidden, views, field titles), item fields by URL,
// and tags by URL. Item ids are kept in "_ids.json", written by the site as new files appear, so ids
// stay the same across runs; GUIDs are derived from the site, list and id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    internal sealed class Site
    {
        public const string MetadataFileName = "_site.json";
        public const string IdsFileName = "_ids.json";

        private static readonly object IdsLock = new object();

        public string Folder { get; private set; }
        public string Seed { get; private set; }
        public string DefaultAuthor { get; private set; }
        public List<SiteList> Lists { get; } = new List<SiteList>();
        public Dictionary<string, List<string>> Tags { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the site as the folder holds it now.</summary>
        public static Site Load(string folder, string configuredUser)
        {
            var site = new Site { Folder = Path.GetFullPath(folder) };
            var dir = new DirectoryInfo(site.Folder);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Site folder not found: " + site.Folder);

            var metadata = ReadJson(Path.Combine(site.Folder, MetadataFileName)) as JObject ?? new JObject();
            site.Seed = (string)metadata["SiteId"] ?? dir.Name;
            site.DefaultAuthor = (string)metadata["Author"] ?? UserTitle(configuredUser);

            var listSettings = metadata["Lists"] as JObject ?? new JObject();
            var itemSettings = metadata["Items"] as JObject ?? new JObject();
            if (metadata["Tags"] is JObject tags)
            {
                foreach (var tag in tags.Properties())
                    site.Tags[NormalizeUrl(Uri.UnescapeDataString(tag.Name))] = tag.Value.Type == JTokenType.Array
                        ? tag.Value.Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)).ToList()
                        : new List<string> { (string)tag.Value };
            }

            lock (IdsLock)
            {
                var idsPath = Path.Combine(site.Folder, IdsFileName);
                var ids = ReadJson(idsPath) as JObject ?? new JObject();
                bool idsChanged = false;

                foreach (var libraryDir in dir.GetDirectories().Where(d => !IsHiddenName(d.Name)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var list = new SiteList(site, libraryDir.Name, true, listSettings[libraryDir.Name] as JObject) { DiskPath = libraryDir.FullName };
                    list.Created = Earliest(libraryDir);
                    idsChanged |= list.ReadLibrary(ids, itemSettings);
                    site.Lists.Add(list);
                }

                foreach (var listFile in dir.GetFiles("*.json").Where(f => !IsHiddenName(f.Name)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileNameWithoutExtension(listFile.Name);
                    var list = new SiteList(site, name, false, listSettings[name] as JObject) { DiskPath = listFile.FullName };
                    list.Created = Earliest(listFile);
                    list.ReadGenericList(ReadJson(listFile.FullName), listFile, itemSettings);
                    site.Lists.Add(list);
                }

                if (idsChanged)
                    File.WriteAllText(idsPath, ids.ToString(Formatting.Indented));
            }

            foreach (var list in site.Lists)
                list.BuildViewsAndFields();

            return site;
        }

        public SiteList FindList(Guid id)
        {
            return Lists.FirstOrDefault(l => l.Id == id);
        }

        /// <summary>The list whose root folder is, or holds, the server-relative URL.</summary>
        public SiteList ListForUrl(string url, out string relative)
        {
            url = NormalizeUrl(url);
            foreach (var list in Lists)
            {
                if (string.Equals(url, list.RootUrl, StringComparison.OrdinalIgnoreCase))
                {
                    relative = string.Empty;
                    return list;
                }
                if (url.StartsWith(list.RootUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    relative = url.Substring(list.RootUrl.Length + 1);
                    return list;
                }
            }
            relative = null;
            return null;
        }

        public SiteItem FindItemByUrl(string url)
        {
            url = NormalizeUrl(url);
            return Lists.SelectMany(l => l.Items).FirstOrDefault(i => string.Equals(i.Url, url, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsHiddenName(string name)
        {
            return name.StartsWith(".", StringComparison.Ordinal) || name.StartsWith("_", StringComparison.Ordinal);
        }

        /// <summary>A folder's files and subfolders that are items: no hidden names, no Forms folder.</summary>
        internal static IEnumerable<FileSystemInfo> VisibleEntries(DirectoryInfo dir)
        {
            return dir.Exists
                ? dir.GetFileSystemInfos().Where(e => !IsHiddenName(e.Name) && !(e is DirectoryInfo && e.Name.Equals("Forms", StringComparison.OrdinalIgnoreCase)))
                : Enumerable.Empty<FileSystemInfo>();
        }

        /// <summary>Server-relative form: a leading slash, no trailing slash (except the root "/").</summary>
        public static string NormalizeUrl(string url)
        {
            url = (url ?? string.Empty).Replace('\\', '/').Trim();
            if (!url.StartsWith("/", StringComparison.Ordinal))
                url = "/" + url;
            while (url.Length > 1 && url.EndsWith("/", StringComparison.Ordinal))
                url = url.Substring(0, url.Length - 1);
            return url;
        }

        /// <summary>
        /// Each GUID is an MD5 hash of the parts, lower-cased and joined with "|", so the same site
        /// seed, list name and item id give the same GUID on every load. SharePoint instead gives a
        /// newly created list or item a new random GUID.
        /// </summary>
        public static Guid MakeGuid(params object[] parts)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts.Select(p => Convert.ToString(p)?.ToLowerInvariant())))));
        }

        public static string UserTitle(string user)
        {
            if (string.IsNullOrEmpty(user))
                return "System Account";
            int slash = user.IndexOfAny(new[] { '\\', '/' });
            return slash >= 0 ? user.Substring(slash + 1) : user;
        }

        internal static JToken ReadJson(string path)
        {
            if (!File.Exists(path))
                return null;
            using (var reader = new JsonTextReader(new StreamReader(path, Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        internal static DateTime Earliest(FileSystemInfo info)
        {
            var created = info.CreationTimeUtc;
            var written = info.LastWriteTimeUtc;
            return Trim(created < written ? created : written);
        }

        internal static DateTime Trim(DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }
    }

    internal sealed class SiteList
    {
        private readonly JObject _settings;

        public SiteList(Site site, string name, bool isLibrary, JObject settings)
        {
            Site = site;
            Name = name;
            IsLibrary = isLibrary;
            _settings = settings ?? new JObject();
            Title = (string)_settings["Title"] ?? name;
            Id = Guid.TryParse((string)_settings["Id"], out var id) ? id : Site.MakeGuid(site.Seed, "list", name);
            BaseType = isLibrary ? 1 : 0;
            BaseTemplate = (int?)_settings["BaseTemplate"] ?? (isLibrary ? 101 : 100);
            Hidden = (bool?)_settings["Hidden"] ?? false;
            RootUrl = isLibrary ? "/" + name : "/Lists/" + name;
            EntityTypeName = XmlName(name) + (isLibrary ? string.Empty : "List");
        }

        public Site Site { get; }
        public string Name { get; }
        public string Title { get; }
        public Guid Id { get; }
        public bool IsLibrary { get; }
        public int BaseType { get; }
        public int BaseTemplate { get; }
        public bool Hidden { get; }
        public string RootUrl { get; }
        public string EntityTypeName { get; }
        public string DiskPath { get; set; }
        public DateTime Created { get; set; }
        public List<SiteItem> Items { get; } = new List<SiteItem>();
        public List<SiteView> Views { get; } = new List<SiteView>();
        public List<SiteField> Fields { get; } = new List<SiteField>();

        public string ItemTypeName => "SP.Data." + EntityTypeName + "Item";

        public DateTime LastItemModified => Items.Count == 0 ? Created : Items.Max(i => i.Modified);

        /// <summary>Reads the library's folders and files, depth first so a folder precedes what it holds.</summary>
        public bool ReadLibrary(JObject ids, JObject itemSettings)
        {
            var found = new List<SiteItem>();
            Walk(new DirectoryInfo(DiskPath), string.Empty, found, itemSettings);

            var known = ids[Name] as JObject;
            if (known == null)
                ids[Name] = known = new JObject();
            bool changed = false;
            int next = known.Properties().Select(p => (int?)p.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            foreach (var item in found)
            {
                var relative = item.Url.Substring(RootUrl.Length + 1);
                var stored = (int?)known[relative];
                if (stored == null)
                {
                    stored = next++;
                    known[relative] = stored;
                    changed = true;
                }
                item.Id = stored.Value;
                item.Guid = Site.MakeGuid(Site.Seed, "item", Name, item.Id);
            }

            Items.AddRange(found.OrderBy(i => i.Id));
            return changed;
        }

        private void Walk(DirectoryInfo dir, string parentUrl, List<SiteItem> found, JObject itemSettings)
        {
            var entries = Site.VisibleEntries(dir).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                var url = (parentUrl.Length == 0 ? RootUrl : parentUrl) + "/" + entry.Name;
                var item = new SiteItem(this)
                {
                    Name = entry.Name,
                    Url = url,
                    ParentUrl = parentUrl.Length == 0 ? RootUrl : parentUrl,
                    IsFolder = entry is DirectoryInfo,
                    DiskPath = entry.FullName,
                    Created = Site.Earliest(entry),
                    Modified = Site.Trim(entry.LastWriteTimeUtc),
                    Author = Site.DefaultAuthor,
                    Editor = Site.DefaultAuthor
                };
                item.ApplySettings(itemSettings[url] as JObject);
                found.Add(item);
                if (entry is DirectoryInfo sub)
                    Walk(sub, url, found, itemSettings);
            }
        }

        /// <summary>Reads a generic list: an array of objects, each holding an item's fields.</summary>
        public void ReadGenericList(JToken content, FileInfo file, JObject itemSettings)
        {
            var array = content as JArray ?? (content?["Items"] as JArray) ?? new JArray();
            int index = 0;
            foreach (var entry in array.OfType<JObject>())
            {
                index++;
                var id = (int?)(entry["ID"] ?? entry["Id"]) ?? index;
                var item = new SiteItem(this)
                {
                    Id = id,
                    Name = id + "_.000",
                    Url = RootUrl + "/" + id + "_.000",
                    ParentUrl = RootUrl,
                    Created = Site.Earliest(file),
                    Modified = Site.Trim(file.LastWriteTimeUtc),
                    Author = Site.DefaultAuthor,
                    Editor = Site.DefaultAuthor
                };
                item.Guid = Guid.TryParse((string)entry["GUID"], out var guid) ? guid : Site.MakeGuid(Site.Seed, "item", Name, id);
                item.ApplySettings(entry);
                item.ApplySettings(itemSettings[item.Url] as JObject);
                Items.Add(item);
            }
            Items.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        public void BuildViewsAndFields()
        {
            var views = _settings["Views"] as JArray;
            if (views == null || views.Count == 0)
                views = new JArray(new JObject { ["Title"] = IsLibrary ? "All Documents" : "All Items" });
            foreach (var view in views.OfType<JObject>())
                Views.Add(new SiteView(this, view));

            Fields.AddRange(SiteField.BaseFields(this));

            var titles = _settings["Fields"] as JObject ?? new JObject();
            foreach (var name in Items.SelectMany(i => i.Custom.Properties().Select(p => p.Name)).Concat(titles.Properties().Select(p => p.Name)).Distinct())
            {
                if (Fields.Any(f => f.InternalName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                Fields.Add(SiteField.Custom(this, name, titles[name]));
            }
        }

        /// <summary>
        /// Items of the folder at <paramref name="folderUrl"/> as a CAML scope takes them: direct
        /// children by default, everything below with RecursiveAll.
        /// </summary>
        public IEnumerable<SiteItem> ItemsInScope(string folderUrl, bool recursiveAll)
        {
            folderUrl = Site.NormalizeUrl(folderUrl);
            if (recursiveAll)
                return Items.Where(i => i.Url.StartsWith(folderUrl + "/", StringComparison.OrdinalIgnoreCase));
            return Items.Where(i => string.Equals(i.ParentUrl, folderUrl, StringComparison.OrdinalIgnoreCase));
        }

        internal static string XmlName(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
                else
                    sb.AppendFormat("_x{0:x4}_", (int)c);
            }
            return sb.ToString();
        }
    }

    internal sealed class SiteItem
    {
        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ID", "Id", "GUID", "Title", "Created", "Modified", "Author", "Editor", "FileSystemObjectType"
        };

        public SiteItem(SiteList list)
        {
            List = list;
        }

        public SiteList List { get; }
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public bool IsFolder { get; set; }
        public string Name { get; set; }
        /// <summary>Server-relative URL (FileRef).</summary>
        public string Url { get; set; }
        public string ParentUrl { get; set; }
        public string DiskPath { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Editor { get; set; }
        /// <summary>Fields beyond the built-in ones, by internal name, in the order given.</summary>
        public JObject Custom { get; } = new JObject();

        public bool IsFile => List.IsLibrary && !IsFolder;

        public void ApplySettings(JObject settings)
        {
            if (settings == null)
                return;
            foreach (var property in settings.Properties())
            {
                var value = property.Value;
                switch (property.Name.ToLowerInvariant())
                {
                    case "title": Title = value.Type == JTokenType.Null ? null : (string)value; break;
                    case "created": Created = ParseDate(value, Created); break;
                    case "modified": Modified = ParseDate(value, Modified); break;
                    case "author": Author = (string)value; break;
                    case "editor": Editor = (string)value; break;
                    default:
                        if (!Reserved.Contains(property.Name))
                            Custom[property.Name] = value.DeepClone();
                        break;
                }
            }
        }

        private static DateTime ParseDate(JToken value, DateTime fallback)
        {
            return DateTime.TryParse((string)value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : fallback;
        }
    }

    internal sealed class SiteView
    {
        public SiteView(SiteList list, JObject settings)
        {
            List = list;
            Title = (string)settings["Title"] ?? "View";
            Id = Guid.TryParse((string)settings["Id"], out var id) ? id : Site.MakeGuid(list.Site.Seed, "view", list.Name, Title);
            Hidden = (bool?)settings["Hidden"] ?? false;
            RowLimit = (int?)settings["RowLimit"] ?? 30;
            Where = (string)settings["Where"];
        }

        public SiteList List { get; }
        public Guid Id { get; }
        public string Title { get; }
        public bool Hidden { get; }
        public int RowLimit { get; }
        /// <summary>The view's filter, the CAML inside its Where element; null for none.</summary>
        public string Where { get; }

        /// <summary>The view's CAML, as SharePoint gives it in ListViewXml: its filter, libraries by name, lists by ID.</summary>
        public string ListViewXml =>
            string.Format("<View Name=\"{{{0}}}\"><Query>{3}<OrderBy><FieldRef Name=\"{1}\" /></OrderBy></Query><RowLimit Paged=\"TRUE\">{2}</RowLimit></View>",
                Id.ToString().ToUpperInvariant(), List.IsLibrary ? "FileLeafRef" : "ID", RowLimit, Where == null ? string.Empty : "<Where>" + Where + "</Where>");
    }

    internal sealed class SiteField
    {
        public Guid Id;
        public string InternalName;
        public string Title;
        public SiteList List;

        public string EntityPropertyName => InternalName.StartsWith("_", StringComparison.Ordinal) ? "OData_" + InternalName : InternalName;

        /// <summary>
        /// The built-in columns whose titles the list-item view reads: ID, Title and the two dates (it
        /// leaves out ID, Created and Modified, and GUID with ID, whose name it holds).
        /// </summary>
        public static IEnumerable<SiteField> BaseFields(SiteList list)
        {
            // This stub lists only these four built-in fields. A SharePoint list's Fields also
            // include Author, Editor, FileLeafRef and many other built-in columns.
            yield return Base(list, "ID");
            yield return Base(list, "Title");
            yield return Base(list, "Modified");
            yield return Base(list, "Created");
        }

        private static SiteField Base(SiteList list, string name)
        {
            return new SiteField { Id = Site.MakeGuid("field", name), InternalName = name, Title = name, List = list };
        }

        /// <summary>A field the site's data brings, with its title from _site.json.</summary>
        public static SiteField Custom(SiteList list, string name, JToken title)
        {
            return new SiteField
            {
                Id = Site.MakeGuid(list.Site.Seed, "field", list.Name, name),
                InternalName = name,
                Title = title != null && title.Type == JTokenType.String ? (string)title : name,
                List = list
            };
        }
    }
}
