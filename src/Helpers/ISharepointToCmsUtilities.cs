namespace EPiServer.ConnectForSharePoint.Helpers
{
    using System.Collections.Generic;

    using EPiServer.ConnectForSharePoint.Messaging;
    using EPiServer.ConnectForSharePoint.Models;
    using EPiServer.Core;

    /// <summary>
    /// Utility methods for working with Sharepoint to Cms.
    /// </summary>
    internal interface ISharepointToCmsUtilities
    {
        /// <summary>
        /// Finds all items below the connect folder.
        /// </summary>
        /// <returns>An enumerable of content.</returns>
        IEnumerable<IContent> FindSharePointItems();

        /// <summary>
        /// Finds all supported lists.
        /// </summary>
        /// <returns>An enumerable of supported lists.</returns>
        IEnumerable<SPList> FindSupportedLists();

        /// <summary>
        /// Removes folders added by users in the cms.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="folderContentReference">The folder reference.</param>
        void RemoveUserAddedFolders(IMessageEmitterFactory emmiter, ContentReference folderContentReference);

        /// <summary>
        /// Removes all folders that have been deleted from Sharepoint.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="folderRef">The folder reference.</param>
        /// <param name="sharepointListItems">The sharepoint list items.</param>
        void RemoveSharePointAddedFolders(IMessageEmitterFactory emmiter, ContentReference folderRef, IEnumerable<SPListItem> sharepointListItems);

        /// <summary>
        /// Either creates a new item based on a SPListItem, or updates a preexisting item.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="spItem">The sp item.</param>
        /// <param name="cmsItems">The cms items.</param>
        void AddOrUpdateItem(IMessageEmitterFactory emmiter, SPListItem spItem, IEnumerable<IContent> cmsItems);

        /// <summary>
        /// Either creates a new folder based on a SPListItem, or updates a preexisting folder.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="item">The sp item.</param>
        /// <returns>The folder reference.</returns>
        ContentReference AddOrUpdateFolder(IMessageEmitterFactory emmiter, SPListItem item);

        /// <summary>
        /// Deletes documents or folders which are no longer present in Sharepoint from the cms.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="cmsListItems">The cms list items.</param>
        /// <param name="sharepointListItems">The sharepoint list items.</param>
        void DeleteDocumentsAndItems(IMessageEmitterFactory emmiter, IEnumerable<IContent> cmsListItems, IEnumerable<SPListItem> sharepointListItems);

        /// <summary>
        /// Combines the SPList and SPView value together
        /// </summary>
        /// <param name="lists">List item from SP</param>
        /// <returns>An IEnumerable of KeyValuePair</returns>
        IEnumerable<KeyValuePair<string, string>> GetListViewPairs(IEnumerable<SPList> lists);

        /// <summary>
        /// Omits the SPList and SPView objects from the return List
        /// </summary>
        /// <param name="lists">List item from SP</param>
        /// <returns>An IEnumerable of KeyValuePair</returns>
        IEnumerable<KeyValuePair<string, string>> GetSelectedListViewIds(IEnumerable<SPList> lists);

        /// <summary>
        /// Queues the root folders in the given SPList for deletion.
        /// </summary>
        /// <param name="emmiter">The message emitter.</param>
        /// <param name="splists">The splists.</param>
        /// <param name="listids">The list ids.</param>
        void QueueRootFoldersForDelete(IMessageEmitterFactory emmiter, IEnumerable<SPList> splists, IEnumerable<string> listids = null);

        /// <summary>
        /// The create parent sp list item.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="view">The view.</param>
        /// <returns>The <see cref="SPListItem"/>.</returns>
        SPListItem CreateParentSPListItem(SPList list, SPListView view);
    }
}
