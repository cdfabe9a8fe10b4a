/*
 * Reads SharePoint list item data for the CMS. It fetches file streams and raw item JSON through
 * IFileStreamService. It caches each list's field metadata in the process-wide MemoryCache, keyed
 * by list id. It turns raw item JSON into display fields by mapping internal field names to titles
 * through that metadata. The usual order is GetMetaData, then GetRawListItemData, then
 * ParseRawListItemData with both results.
 */
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using EPiServer.ConnectForSharePoint.SPServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace EPiServer.ConnectForSharePoint.Helpers
{
    public class SharePointProcessorHelper : ISharePointProcessorHelper
    {
        private IServiceLocator _serviceLocator;
        private IFileStreamService _fileStreamService;

        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so any instance sees entries that
        /// another instance added.
        /// </summary>
        private ObjectCache _metaDataCache = MemoryCache.Default;

        private IListsViewsService _listViewsService;

        [ExcludeFromCodeCoverage]
        public SharePointProcessorHelper()
        {
            _serviceLocator = ServiceLocator.Current;
            _fileStreamService = _serviceLocator.GetInstance<IFileStreamService>();
            _listViewsService = _serviceLocator.GetInstance<IListsViewsService>();
        }

        internal SharePointProcessorHelper(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
            _fileStreamService = serviceLocator.GetInstance<IFileStreamService>();
            _listViewsService = serviceLocator.GetInstance<IListsViewsService>();
        }

        /// <summary>
        /// Resolves the item's server-relative URL first, because the stream call needs that URL
        /// and not the item.
        /// </summary>
        public Stream GetDocumentStream(SPListItem item)
        {
            var serverRelativeUrl = _fileStreamService.GetFileRelativeUrl(item);
            return _fileStreamService.GetFileSteam(serverRelativeUrl);
        }

        public string GetRawListItemData(SPListItem item)
        {
            var json = _fileStreamService.GetListItemJsonData(item);
            // remove unwanted characters
            json = json.Replace("\\u200b", string.Empty);
            json = json.Replace("\\r\\n", string.Empty).Replace("\\r", string.Empty).Replace("\\n", string.Empty);
            return json;
        }

        /// <summary>
        /// The cache key is the list GUID as a string. Passing true forces a reload from the list
        /// views service.
        /// </summary>
        public IDictionary<string,SPFieldItem> GetMetaData(SPList list, bool inValidateCache=false)
        {
            if (inValidateCache)
            {
                _metaDataCache.Remove(list.Id.ToString());
            }
            var metaData = _metaDataCache.Get(list.Id.ToString()) as IDictionary<string,SPFieldItem>;
            if (metaData == null)
            {
                metaData = _listViewsService.GetFieldItemDictionary(list.Id);
                // A default CacheItemPolicy sets no expiration, so an entry stays until it is
                // invalidated here or evicted by the cache.
                var policy = new CacheItemPolicy();
                // If another thread has already added the key, Add keeps the existing entry, but
                // this call still returns the dictionary it loaded itself.
                _metaDataCache.Add(list.Id.ToString(), metaData, policy);
            }
            return metaData;
        }

        /// <summary>
        /// Expects verbose OData JSON in the shape {"d":{"results":[...]}} and reads only the first
        /// result. Null or empty input, a null dictionary, or an empty results array gives an empty
        /// list.
        /// </summary>
        public List<ListItemField> ParseRawListItemData(IDictionary<string,SPFieldItem> dictionary, string rawdata)
        {
            var listItemFields = new List<ListItemField>();
            if (string.IsNullOrEmpty(rawdata) || dictionary == null )
            {
                return listItemFields;
            }

            // Malformed JSON makes JObject.Parse throw to the caller.
            var jsonObject = JObject.Parse(rawdata);
            if (!jsonObject["d"]["results"].HasValues)
            {
                return listItemFields;
            }
            var jresults = jsonObject["d"]["results"][0].Value<JObject>();

            foreach (var prop in jresults.Properties())
            {
                var fieldname = prop.Name;
                var value = prop.Value.ToString();
                var url = "";
                var description = "";
                var include = true;

                SPFieldItem spfield;
                // An exact key match replaces the internal name with the field's Title. Otherwise
                // the first key found inside the name wins, in the dictionary's own order. For
                // example, "AuthorId" takes the Title of "Author".
                if (dictionary.TryGetValue(fieldname, out spfield))
                {
                    fieldname = spfield.Title;
                }
                else
                {
                    foreach (var kv in dictionary)
                    {
                        if (fieldname.Contains(kv.Key))
                        {
                            fieldname = kv.Value.Title;
                            break;
                        }
                    }
                }

                //handle 2 layer metadata
                try
                {
                    // Only object-valued properties are examined. For plain values the conversion
                    // does not yield an object, any exception is swallowed, and the field keeps
                    // its text.
                    if (jsonObject["d"]["results"].HasValues)

                    {
                        var jvalue = jsonObject["d"]["results"][0][prop.Name].Value<JObject>();
                        if (jvalue != null)
                        {
                            foreach (var subprop in jvalue.Properties())
                            {
                                var subname = subprop.Name;
                                var subvalue = subprop.Value.ToString();
                                // For a hyperlink field such as {"Url":"u","Description":"d"}, Url
                                // becomes "u" and both Value and Description become "d".
                                if (string.Equals(subname, "Url", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    url = subvalue;
                                }

                                if (string.Equals(subname, "Description", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    description = subvalue;
                                    value = description;
                                }

                                // A {"__deferred":...} object is a link to related data with no
                                // value of its own, so the field is skipped.
                                if (string.Equals(subname, "__deferred", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    include = false;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // do nothing
                }

                //ignoring some metadata
                if (string.Equals(fieldname, "FileSystemObjectType", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldname, "__metadata", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldname, "IDDD", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldname, "ID", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldname, "created", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fieldname, "modified", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The check uses the mapped name, so a field whose Title matches one of these
                    // names, ignoring case, is dropped as well.
                    include = false;
                }

                if (include)
                {
                    listItemFields.Add(new ListItemField
                    {
                        Name = fieldname,
                        Value = value,
                        Url = url,
                        Description = description
                    });
                }
            }
            return listItemFields;
        }
    }
}
