using System.Collections.Generic;
using System.Security;

using EPiServer.ConnectForSharePoint;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.SPServices;

using EPiServer.Data.Dynamic;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// The share point helper interface.
    /// </summary>
    public interface ISharePointHelper
    {
        /// <summary>
        /// Check to make sure mappingId is actually Tilda seperated. 
        /// If not return null for the GetListAndViewIds method also update the log
        /// </summary>
        /// <param name="mappingId">Value to Check</param>
        /// <returns>An string array containing the list and view Id</returns>
        string[] GetListAndViewIds(string mappingId);

        /// <summary>
        /// Omits the SPList and SPView objects from the return List
        /// </summary>
        /// <param name="lists">List item from SP</param>
        /// <returns>An IEnumerable of KeyValuePair</returns>
        IEnumerable<KeyValuePair<string, string>> GetSelectedListViewIds(IEnumerable<SPList> lists);

        /// <summary>
        /// Retrives a Paginated list of SPListItems and returns and returns a SPListItem collection, also returns the next to be queried paginated item.
        /// </summary>
        /// <param name="list">The List properties.</param>
        /// <param name="view">The View properties.</param>
        /// <param name="folder">The Folder properties.</param>
        /// <param name="nextUri">The next to be paginated query url</param>
        /// <returns>An enumerable of SPListItems</returns>
        IEnumerable<SPListItem> GetPagedItems(SPList list, SPListView view, SPFolder folder, out string nextUri);

        /// <summary>
        /// Retrives a Paginated list of SPListItems and returns and returns a SPListItem collection, also returns the next to be queried paginated item.
        /// </summary>
        /// <param name="list">The List properties.</param>
        /// <param name="Uri">The paginated query url.</param>
        /// <param name="nextUri">The next to be paginated query url</param>
        /// <returns>An enumerable of SPListItems</returns>
        IEnumerable<SPListItem> GetNextPagedItems(SPList list, string Uri, out string nextUri);

    }



}
