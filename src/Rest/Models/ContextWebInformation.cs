using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// The context info taken out of its reply: the form digest, how long it lasts, and the site.
    /// </summary>
    public class ContextWebInformation
    {
        public int FormDigestTimeoutSeconds { get; set; }
        public string FormDigestValue { get; set; }
        public string LibraryVersion { get; set; }
        public string SiteFullUrl { get; set; }
        public List<string> SupportedSchemaVersions { get; set; }
        public string WebFullUrl { get; set; }
    }
}
