/*
 * Holds only the deferred link for the content types collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Contenttypes
    {
        public __Deferred __deferred { get; set; }
    }
}
