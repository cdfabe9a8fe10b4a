namespace EPiServer.ConnectForSharePoint.Messaging.Messages
{
    using EPiServer.ConnectForSharePoint.Models;

    /// <summary>
    /// An interface to handle sharepoint operations.
    /// </summary>
    public interface ISharePointMessage
    {
        /// <summary>
        /// Gets or sets the item.
        /// </summary>
        SPListItem Item { get; set; }
    }
}
