/*
 * Inherits list item fields and adds a deferred link for unexpanded values.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Listitemallfields : JsonListItem.D
    {
        public __Deferred __deferred { get; set; }
    }
}
