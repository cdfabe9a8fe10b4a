using EPiServer.ConnectForSharePoint.Models;

namespace EPiServer.ConnectForSharePoint.Messaging.Messages
{
    /// <summary>
    /// Every message carries one SPListItem; the concrete subclass alone tells the handler which
    /// operation to run.
    /// </summary>
    public class SharePointMessage : ISharePointMessage
    {
        public SPListItem Item { get; set; }
    }

    // Folder messages
    /// <summary>
    /// Contains the SPFolder object to add
    /// </summary>
    public class SharePointFolderAddMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPFolder object to delete
    /// </summary>
    public class SharePointFolderDeleteMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPFolder object to update
    /// </summary>
    public class SharePointFolderUpdateMessage : SharePointMessage { }

    // Document Messages
    /// <summary>
    /// Contains the SPFile object to add
    /// </summary>
    public class SharePointContentAddMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPFile object to delete
    /// </summary>
    public class SharePointContentDeleteMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPFile object to update
    /// </summary>
    public class SharePointContentUpdateMessage : SharePointMessage { }

    // ListItem (Any item that is not a folder or document)
    /// <summary>
    /// Contains the SPListItem object to add
    /// </summary>
    public class SharePointListItemAddMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPListItem object to delete
    /// </summary>
    public class SharePointListItemDeleteMessage : SharePointMessage { }
    /// <summary>
    /// Contains the SPListItem object to update
    /// </summary>
    public class SharePointListItemUpdateMessage : SharePointMessage { }
}
