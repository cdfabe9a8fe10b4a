namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Modifiedby
    {
        public __Deferred __deferred { get; set; }
    }
}
