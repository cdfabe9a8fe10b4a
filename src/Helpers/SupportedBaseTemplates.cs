namespace EPiServer.ConnectForSharePoint.Helpers
{
    /// <summary>
    /// SharePoint's base templates
    /// </summary>
    /// <remarks>
    /// http://msdn.microsoft.com/en-us/library/office/microsoft.sharepoint.client.listtemplatetype(v=office.15).aspx
    /// </remarks>
    public enum SupportedBaseTemplates
    {
        DocumentLibrary = 101,
        PictureLibrary = 109,
        AssetLibary = 851
    }
}
