/*
 * Holds only the deferred link for a folder's files collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Files
    {
        public __Deferred __deferred { get; set; }
    }
}
