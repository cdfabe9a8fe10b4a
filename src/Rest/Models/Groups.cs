/*
 * Holds only the deferred link for the unexpanded groups collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Groups
    {
        public __Deferred __deferred { get; set; }
    }
}
