/*
 * Holds only the deferred link for the unexpanded parent list.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Parentlist
    {
        public __Deferred __deferred { get; set; }
    }
}
