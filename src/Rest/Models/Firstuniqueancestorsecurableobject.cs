/*
 * Holds only the deferred link for the first unique ancestor securable object.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Firstuniqueancestorsecurableobject
    {
        public __Deferred __deferred { get; set; }
    }
}
