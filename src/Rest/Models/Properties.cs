/*
 * Holds only the deferred link for the unexpanded properties bag.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Properties
    {
        public __Deferred __deferred { get; set; }
    }
}
