/*
 * Holds only the deferred link for field values rendered as HTML.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Fieldvaluesashtml
    {
        public __Deferred __deferred { get; set; }
    }
}
