namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Deferred link to the file.
    /// </summary>
    public class File
    {
        public __Deferred __deferred { get; set; }
    }
}
