/*
 * Holds only the deferred link for the unexpanded fields collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Fields
    {
        public __Deferred __deferred { get; set; }
    }
}
