/*
 * Holds only the deferred link for the checked-out-by user.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Checkedoutbyuser
    {
        public __Deferred __deferred { get; set; }
    }
}
