using System.Collections.Generic;
using System.IO;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.ViewModels;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// Defines a way to get sharepoint items 
    /// </summary>
    public interface ISharePointProcessorHelper
    {
        /// <summary>
        /// Gets the item's stream from the services layer
        /// </summary>
        /// <param name="item">
        /// The item to convert
        /// </param>
        /// <returns>
        /// A document stream
        /// </returns>
        Stream GetDocumentStream(SPListItem item);

        /// <summary>
        /// Gets an item as raw XML
        /// </summary>
        /// <param name="item">
        /// The item to fetch
        /// </param>
        /// <returns>
        /// The Item in Raw xml
        /// </returns>
        string GetRawListItemData(SPListItem item);

        /// <summary>
        /// Gets the metadata view for the current list and returns a dictionary
        /// <para>Output format: /List</para>
        /// </summary>
        /// <param name="list">
        /// The list to fetch metadata for
        /// </param>
        /// <param name="inValidateCache">
        /// The in Validate Cache.
        /// </param>
        /// <returns>
        /// An Dictionary of metadata in the form of InternalTableFieldName -> SPFieldItem
        /// </returns>
        IDictionary<string, SPFieldItem> GetMetaData(SPList list, bool inValidateCache = false);

        /// <summary>
        /// Parses the rawdata with the metadata object
        /// </summary>
        /// <param name="dictionary">
        /// The allowed metadata for this specific list
        /// </param>
        /// <param name="rawdata">
        /// The raw data to parse
        /// </param>
        /// <returns>
        /// A list of ListItemFields
        /// </returns>
        List<ListItemField> ParseRawListItemData(IDictionary<string, SPFieldItem> dictionary, string rawdata);
 
    }
}
