/*
 * Holds only the deferred link for the unexpanded parent folder.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Parentfolder
    {
        public __Deferred __deferred { get; set; }
    }
}
