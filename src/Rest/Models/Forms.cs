/*
 * Holds only the deferred link for the list's forms collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Forms
    {
        public __Deferred __deferred { get; set; }
    }
}
