using System;
using System.Collections.Generic;
using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.SPServices
{
    /// <summary>
    /// Reads SharePoint lists, their views, items and field definitions.
    /// </summary>
    public interface IListsViewsService
    {
        /// <summary>
        /// Gets the visible lists of a base type (see <see cref="ListBaseType"/>), with their views
        /// and root folder.
        /// </summary>
        IEnumerable<SPList> GetLists(int baseType);

        /// <summary>
        /// Gets the items of a list and view in the given folder.
        /// </summary>
        IEnumerable<SPListItem> GetItems(SPList list, SPListView view, SPFolder folder);

        /// <summary>
        /// Gets the first page of a list's items; nextUri is the link to the next page, or null.
        /// </summary>
        IEnumerable<SPListItem> GetPagedItems(SPList list, SPListView view, SPFolder folder, out string nextUri);

        /// <summary>
        /// Gets the page of items at Uri; nextUri is the link to the page after it, or null.
        /// </summary>
        IEnumerable<SPListItem> GetNextPagedItems(SPList list, string Uri, out string nextUri);

        /// <summary>
        /// Gets one item of a list, with its file or folder, by the item's id.
        /// </summary>
        SPListItem GetListItem(SPList list, string listItemId);

        /// <summary>
        /// Gets a list's field definitions keyed by internal name.
        /// </summary>
        Dictionary<string, SPFieldItem> GetFieldItemDictionary(Guid ListID);
    }
}
