/*
 * Renders a SharePoint image file as a partial view. It builds an ImageViewModel from the file's
 * name and the URL resolved from its content link, so the image is served from the CMS route.
 */
using System.Web.Mvc;

using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;

namespace EPiServer.ConnectForSharePoint.Controllers
{
    public class SharePointImageController : PartialContentController<SharepointImageFile>
    {
        private readonly UrlResolver _urlResolver;

        public SharePointImageController(UrlResolver urlResolver)
        {
            _urlResolver = urlResolver;
        }

        public override ActionResult Index(SharepointImageFile currentContent)
        {
            var model = new ImageViewModel
            {
                Url = _urlResolver.GetUrl(currentContent.ContentLink),
                Name = currentContent.Name
            };

            return PartialView(@"~/Views/Shared/SharePoint/Image.cshtml", model);
        }
    }
}
