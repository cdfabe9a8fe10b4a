/*
 * Holds only the deferred link for field values prepared for editing.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Fieldvaluesforedit
    {
        public __Deferred __deferred { get; set; }
    }
}
