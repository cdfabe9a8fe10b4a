/*
 * Holds only the deferred link for unexpanded attachment files.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Attachmentfiles
    {
        public __Deferred __deferred { get; set; }
    }
}
