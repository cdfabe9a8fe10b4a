namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// The file, or only a deferred link to it when it was not expanded.
    /// </summary>
    public class File : JsonFile.D
    {
        public __Deferred __deferred { get; set; }
    }
}
