/*
 * Holds only the deferred link for the event receivers collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Eventreceivers
    {
        public __Deferred __deferred { get; set; }
    }
}
