/*
 * Maps an OData verbose collection of list views, with each entry under d.results.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonViewCollection
    {
        public D d { get; set; }

        public class D
        {
            public JsonView.D[] results { get; set; }
        }
    }
}
