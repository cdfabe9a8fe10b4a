/*
 * Holds only the deferred link for a folder's subfolders collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Folders
    {
        public __Deferred __deferred { get; set; }
    }
}
