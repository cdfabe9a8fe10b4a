/*
 * Renders a SharePoint video file as a partial view. The model holds the file's name and the URL
 * that UrlResolver resolves from its content link, and the Video partial uses that URL to show the
 * video.
 */
using System.Web.Mvc;

using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;

namespace EPiServer.ConnectForSharePoint.Controllers
{
    public class SharePointVideoController : PartialContentController<SharepointVideoFile>
    {
        private readonly UrlResolver _urlResolver;

        public SharePointVideoController(UrlResolver urlResolver)
        {
            _urlResolver = urlResolver;
        }

        public override ActionResult Index(SharepointVideoFile currentContent)
        {
            var model = new VideoViewModel
            {
                Url = _urlResolver.GetUrl(currentContent.ContentLink),
                Name = currentContent.Name
            };

            return PartialView(@"~/Views/Shared/SharePoint/Video.cshtml", model);
        }
    }
}
