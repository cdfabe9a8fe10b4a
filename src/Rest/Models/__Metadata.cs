namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    /// <summary>
    /// The "__metadata" member of a verbose OData reply; uri is the entity's own REST address.
    /// </summary>
    public class __Metadata
    {
        public string uri { get; set; }
    }
}
