/*
 * Maps an OData verbose collection of files, with each entry under d.results.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonFileCollection
    {
        public D d { get; set; }

        public class D
        {
            public JsonFile.D[] results { get; set; }
        }
    }
}
