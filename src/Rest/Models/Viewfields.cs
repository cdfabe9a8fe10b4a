/*
 * Holds only the deferred link for the view's fields collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Viewfields
    {
        public __Deferred __deferred { get; set; }
    }
}
