/*
 * Holds a URL and name for showing a SharePoint image; it has no logic.
 */
using EPiServer.ConnectForSharePoint.Helpers;

namespace EPiServer.ConnectForSharePoint.Models.ViewModels
{
    public class ImageViewModel
    {
        public string Url { get; set; }

        public string Name { get; set; }
    }
}
