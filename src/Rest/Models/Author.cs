namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Author
    {
        public __Deferred __deferred { get; set; }
    }
}
