/*
 * Holds nullable integers under results, so individual entries may be null.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
    public class Predecessorsid
    {
        public int?[] results { get; set; }
    }
}
