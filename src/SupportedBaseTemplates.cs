namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// As defined in http://msdn.microsoft.com/en-us/library/office/aa979562.aspx
    /// </summary>
    public enum SupportedBaseTemplates
    {
        /// <summary>
        /// A Generic List
        /// </summary>
        GenericList = 100,

        /// <summary>
        /// Document library
        /// </summary>
        DocumentLibrary = 101,

        /// <summary>
        /// Announcements (silverlight) list
        /// </summary>
        Announcements = 104,

        /// <summary>
        /// Contacts list
        /// </summary>
        Contacts = 105,

        /// <summary>
        /// Picture library
        /// </summary>
        PictureLibrary = 109,

        /// <summary>
        /// Office asset library
        /// </summary>
        AssetLibary = 851,

        /// <summary>
        /// Web Page library
        /// </summary>
        WebPageLibrary = 119,
    }
}
