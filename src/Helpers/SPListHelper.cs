using System.Collections.Generic;

using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// List helpers for the content cache: which lists hold media, and the selected list and view
    /// ids, as extensions that use <see cref="SharePointHelper"/>.
    /// </summary>
    public static class SPListHelper
    {
        /// <summary>
        /// The base type of the lists that hold media: every document library, picture and asset
        /// libraries included.
        /// </summary>
        public const int IncludeAllMediaLists = (int)ListBaseType.DocumentLibrary;

        /// <summary>
        /// The list and view pairs of the lists that the settings select, as
        /// <see cref="SharePointHelper.GetSelectedListViewIds"/> gives them.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> GetSelectedListViewIds(this IEnumerable<SPList> lists)
        {
            return new SharePointHelper().GetSelectedListViewIds(lists);
        }

        /// <summary>
        /// The list id and view id of a "listId~viewId" key, or null when the key has no tilde, as
        /// <see cref="SharePointHelper.GetListAndViewIds"/> gives them.
        /// </summary>
        public static string[] GetListAndViewIds(this string mappingId)
        {
            return new SharePointHelper().GetListAndViewIds(mappingId);
        }
    }
}
