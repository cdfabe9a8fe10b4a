/*
 * Carries the metadata, NameId and NameIdIssuer of a user identity.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Userid
    {
        public __Metadata __metadata { get; set; }
        public string NameId { get; set; }
        public string NameIdIssuer { get; set; }
    }
}
