/*
 * Renders a SharePoint list item block. It copies the block's stored JSON, its content name and
 * its list id into a ListItemViewModel and passes that to the ListItem partial view. The view
 * parses the JSON and turns it into fields.
 */
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Mvc;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EPiServer.ConnectForSharePoint.Controllers
{
    public class SharePointBlockDataController : BlockController<SharePointBlockData>
    {
        private readonly UrlResolver _urlResolver;

        [ExcludeFromCodeCoverage]
        public SharePointBlockDataController()
        {
            _urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>();
        }

        /// <summary>
        /// This constructor takes its services from the caller's locator instead of
        /// ServiceLocator.Current.
        /// </summary>
        internal SharePointBlockDataController(IServiceLocator locator)
        {
            _serviceLocator = locator;
            _urlResolver = _serviceLocator.GetInstance<UrlResolver>();
        }

        private IServiceLocator _serviceLocator;

        public override ActionResult Index(SharePointBlockData currentContent)
        {
            // If the block is not IContent (for example, an inline instance), the view shows
            // "DefaultName" instead of a content name.
            var content = currentContent as IContent;
            var name = content != null ? content.Name : "DefaultName";
            var jsonData = currentContent.Json;
            // An empty ListID gives Guid.Empty. A non-empty value that is not a GUID makes
            // Guid.Parse throw, and the render fails.
            var viewModel = new ListItemViewModel
            {
                Name = name,
                JsonData = jsonData,
                ListID = !string.IsNullOrEmpty(currentContent.ListID) ? Guid.Parse(currentContent.ListID) : Guid.Empty
            };

            return PartialView(@"~/Views/Shared/SharePoint/ListItem.cshtml", viewModel);
        }
    }
}
