/*
 * Holds only the deferred link for the list's default view.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Defaultview
    {
        public __Deferred __deferred { get; set; }
    }
}
