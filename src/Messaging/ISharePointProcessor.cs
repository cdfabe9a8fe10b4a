namespace EPiServer.ConnectForSharePoint.Messaging
{
    using EPiServer.ConnectForSharePoint.Models;

    /// <summary>
    /// Works decodes Message type and performs action
    /// </summary>
    public interface ISharePointProcessor
    {
        /// <summary>
        /// Adds the document.
        /// </summary>
        /// <param name="item">The item.</param>
        void AddDocument(SPListItem item);

        /// <summary>
        /// Adds the folder.
        /// </summary>
        /// <param name="item">The item.</param>
        void AddFolder(SPListItem item);

        /// <summary>
        /// Adds the list item.
        /// </summary>
        /// <param name="item">The item.</param>
        void AddListItem(SPListItem item);

        /// <summary>
        /// Updates the document.
        /// </summary>
        /// <param name="item">The item.</param>
        void UpdateDocument(SPListItem item);

        /// <summary>
        /// Updates the folder.
        /// </summary>
        /// <param name="item">The item.</param>
        void UpdateFolder(SPListItem item);

        /// <summary>
        /// Updates the list item.
        /// </summary>
        /// <param name="item">The item.</param>
        void UpdateListItem(SPListItem item);

        /// <summary>
        /// Deletes the document.
        /// </summary>
        /// <param name="item">The item.</param>
        void DeleteDocument(SPListItem item);

        /// <summary>
        /// Deletes the folder.
        /// </summary>
        /// <param name="item">The item.</param>
        void DeleteFolder(SPListItem item);

        /// <summary>
        /// Deletes the list item.
        /// </summary>
        /// <param name="item">The item.</param>
        void DeleteListItem(SPListItem item);
    }
}
