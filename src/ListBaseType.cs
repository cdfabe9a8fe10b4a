namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// As defined by the enum BaseType in http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.splistbasetype.aspx
    /// </summary>
    public enum ListBaseType
    {
        /// <summary>
        /// Nothing
        /// </summary>
        None = -1,

        /// <summary>
        /// A list of generic items.
        /// </summary>
        GenericList = 0,

        /// <summary>
        /// A document library.
        /// </summary>
        DocumentLibrary = 1,

        /// <summary>
        /// Not used.
        /// </summary>
        Unused = 2,

        /// <summary>
        /// A discussion board.
        /// </summary>
        DiscussionBoard = 3,

        /// <summary>
        /// A survey.
        /// </summary>
        Survey = 4,

        /// <summary>
        /// An issue list.
        /// </summary>
        Issue = 5
    }
}
