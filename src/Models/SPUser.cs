/*
 * Holds a SharePoint user's id, title and email; it has no logic.
 */
namespace EPiServer.ConnectForSharePoint.Models
{
    public class SPUser
    {
        public int Id { get; set; }

        public string Title { get; set; }
        
        public string Email { get; set; }
    }
}
