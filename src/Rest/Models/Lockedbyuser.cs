/*
 * Holds only the deferred link for the locked-by user.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Lockedbyuser
    {
        public __Deferred __deferred { get; set; }
    }
}
