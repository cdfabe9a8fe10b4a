/*
 * Carries the metadata and string results of the supported schema versions.
 */
using System.Collections.Generic;

namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class SupportedSchemaVersions
    {
        public __Metadata __metadata { get; set; }
        public List<string> results { get; set; }
    }
}
