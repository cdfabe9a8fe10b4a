/*
 * Maps an OData verbose collection of lists, with each entry under d.results.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonListCollection
    {
        public D d { get; set; }

        public class D
        {
            public JsonList.D[] results { get; set; }
        }
    }
}
