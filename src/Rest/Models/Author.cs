/*
 * Inherits user fields from JsonUser.D and adds a deferred link.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Author : JsonUser.D
    {
        public __Deferred __deferred { get; set; }
    }
}
