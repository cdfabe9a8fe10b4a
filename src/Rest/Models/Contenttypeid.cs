/*
 * Carries the metadata and string form of a content type id.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Contenttypeid
    {
        public __Metadata __metadata { get; set; }
        public string StringValue { get; set; }
    }
}
