/*
 * Holds only the deferred link for field values rendered as text.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Fieldvaluesastext
    {
        public __Deferred __deferred { get; set; }
    }
}
