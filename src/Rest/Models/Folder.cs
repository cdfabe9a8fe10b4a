namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// The folder, or only a deferred link to it when it was not expanded.
    /// </summary>
    public class Folder : JsonFolder.D
    {
        public __Deferred __deferred { get; set; }
    }
}
