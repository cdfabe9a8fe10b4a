/*
 * Renders a generic SharePoint media item as a partial view. The model carries the item's name and
 * the URL that UrlResolver resolves from its content link.
 */
using System.Web.Mvc;

using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;

namespace EPiServer.ConnectForSharePoint.Controllers
{
    public class SharePointGenericController : PartialContentController<SharepointGenericMedia>
    {
        private readonly UrlResolver _urlResolver;

        public SharePointGenericController(UrlResolver urlResolver)
        {
            _urlResolver = urlResolver;
        }

        public override ActionResult Index(SharepointGenericMedia currentContent)
        {
            // If the link cannot be routed, Url holds whatever UrlResolver returns for it.
            var model = new GenericViewModel
            {
                Url = _urlResolver.GetUrl(currentContent.ContentLink),
                Name = currentContent.Name
            };

            return PartialView(@"~/Views/Shared/SharePoint/Generic.cshtml", model);
        }
    }
}
