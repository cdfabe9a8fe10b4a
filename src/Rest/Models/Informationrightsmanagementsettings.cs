/*
 * Holds only the deferred link for the information rights management settings.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Informationrightsmanagementsettings
    {
        public __Deferred __deferred { get; set; }
    }
}
