/*
 * Holds only the deferred link for the file versions collection.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Versions
    {
        public __Deferred __deferred { get; set; }
    }
}
