/*
 * Holds the SharePoint REST endpoint paths and cache names shared across the connector. The format
 * strings are filled with string.Format, and every path is relative to a site URL that is added
 * elsewhere.
 */
namespace EPiServer.ConnectForSharePoint
{
    public class Consts
    {
        /// <summary>
        /// In the SharePoint REST API, a POST to contextinfo returns a form digest, and write
        /// requests send that digest back under the header name below.
        /// </summary>
        public const string REST_CONTEXTINFO_PATH = @"/_api/contextinfo";
        public const string REQUESTDIGEST_HEADER_KEY = @"X-RequestDigest";
        public const string REST_LISTS_PATH = @"/_api/web/lists";
        /// <summary>
        /// {0} takes a list GUID without braces, so "guid'...'" is the OData literal for that list.
        /// </summary>
        public const string REST_LIST_PATH_FORMAT = @"/_api/web/lists(guid'{0}')";
        public const string REST_LIST_VIEWS_PATH_FORMAT = @"/_api/web/lists(guid'{0}')/views";
        public const string REST_LIST_ITEMS_PATH_FORMAT = @"/_api/web/lists(guid'{0}')/items";
        public const string REST_LIST_GETITEMS_PATH_FORMAT = @"/_api/web/lists(guid'{0}')/getitems";
        public const string REST_LIST_ROOTFOLDER_PATH_FORMAT = @"/_api/web/lists(guid'{0}')/rootfolder";
        /// <summary>
        /// {0} is the list GUID and {1} is the numeric item id.
        /// </summary>
        public const string REST_LISTITEM_PATH_FORMAT = @"/_api/web/lists(guid'{0}')/items({1})";
        /// <summary>
        /// {0} is a server-relative file URL such as "/sites/a/Docs/x.pdf".
        /// </summary>
        public const string REST_OPENBINARYSTREAM_FORMAT = @"/_api/Web/GetFileByServerRelativeUrl('{0}')/openbinarystream";
        public const string REST_FOLDER_PATH_FORMAT = @"/_api/web/GetFolderByServerRelativeUrl('{0}')";
        public const string REST_FOLDER_PARENT_PATH_FORMAT = @"/_api/web/GetFolderByServerRelativeUrl('{0}')/parentfolder";
        public const string REST_FOLDER_PROPERTIES_PATH_FORMAT = @"/_api/web/GetFolderByServerRelativeUrl('{0}')/properties";

        public const string REST_FOLDER_FILES_PATH_FORMAT = @"/_api/web/GetFolderByServerRelativeUrl('{0}')/files";

        //cache keys
        public const string SHAREPOINT_CACHE_KEY_FORMAT = @"SharePointCache_{0}";
        /// <summary>
        /// SHAREPOINT_CACHE_KEY_FORMAT takes one value in {0}, and this constant names a separate
        /// cache.
        /// </summary>
        public const string SHAREPOINT_CONTENT_CACHE_NAME = @"SharePointContentCache";

    }
}
