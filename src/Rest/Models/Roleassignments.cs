/*
 * Holds only the deferred link for the role assignments collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Roleassignments
    {
        public __Deferred __deferred { get; set; }
    }
}
