/*
 * Holds only the deferred link for an unexpanded content type.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Contenttype
    {
        public __Deferred __deferred { get; set; }
    }
}
