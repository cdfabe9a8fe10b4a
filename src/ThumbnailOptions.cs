namespace EPiServer.ConnectForSharePoint
{
    /// <summary>
    /// Options for which thumbnails should be used if present and which should be generated if missing
    /// </summary>
    public enum ThumbnailOptions
    {
        /// <summary>
        /// Creates EPiServer thumbnail for all items.
        /// Even video or other files which should be provided by SharePoint
        /// </summary>
        GenericThumbnailForAll = 0,

        /// <summary>
        /// Only files which does not have a provided SharePoint thumbnail should get a EPiServer thumbnail.
        /// Video files should always use the one provided by SharePoint
        /// </summary>
        OnlySharePointThumbnail = 1,

        /// <summary>
        /// Creates a generic thumbnail for all items which can be converted to a thumbnail.
        /// Ignores whatever thumbnails that have been set on file level
        /// </summary>
        CreateThumbnailForAll = 2
    }
}
