/*
 * Holds the uri from which an unexpanded OData property can be fetched.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class __Deferred
    {
        public string uri { get; set; }
    }
}
