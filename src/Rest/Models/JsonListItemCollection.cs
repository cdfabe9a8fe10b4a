/*
 * Maps one page of list items under d.results.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonListItemCollection
    {
        public D d { get; set; }

        public class D
        {
            public JsonListItem.D[] results { get; set; }
            /// <summary>
            /// Holds the OData link to the following page, if there is one.
            /// </summary>
            public string __next { get; set; }
        }
    }
}
