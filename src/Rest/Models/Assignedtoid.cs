/*
 * Wraps an integer array under an OData verbose results key.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Assignedtoid
    {
        public int[] results { get; set; }
    }
}
