namespace EPiServer.ConnectForSharePoint.Models.FileTypes
{
    /// <summary>
    /// Enumeration of the types that a SharePoint item can be
    /// </summary>
    public enum SharePointItemType
    {
        /// <summary>
        /// The Item was created by a SharePoint library
        /// </summary>
        LibraryItem = 0,

        /// <summary>
        /// The Item was created by a SharePoint List
        /// </summary>
        ListItem = 1 
    }
}
