namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Payload of the context info reply (d.GetContextWebInformation), holding the form digest.
    /// </summary>
    public class GetContextWebInformation
    {
        public int FormDigestTimeoutSeconds { get; set; }
        public string FormDigestValue { get; set; }
        public string LibraryVersion { get; set; }
        public string SiteFullUrl { get; set; }
        public SupportedSchemaVersions SupportedSchemaVersions { get; set; }
        public string WebFullUrl { get; set; }
    }
}
