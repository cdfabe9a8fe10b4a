/*
 * Maps the d wrapper of an OData verbose response onto its GetContextWebInformation payload.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class ContextWebInformationRestResponse
    {
        public D d { get; set; }
    }

    public class D
    {
        public GetContextWebInformation GetContextWebInformation { get; set; }
    }
}
