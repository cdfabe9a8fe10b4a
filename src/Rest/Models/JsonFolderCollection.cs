/*
 * Maps an OData verbose collection of folders, with each entry under d.results.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class JsonFolderCollection
    {
        public D d { get; set; }

        public class D
        {
            public JsonFolder.D[] results { get; set; }
        }
    }
}
