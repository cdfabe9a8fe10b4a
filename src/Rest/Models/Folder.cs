namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// Deferred link to the folder.
    /// </summary>
    public class Folder
    {
        public __Deferred __deferred { get; set; }
    }
}
