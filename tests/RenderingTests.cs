/*
 * Builds a synced content tree in the CMS and then checks the add-on's rendering and its index job
 * against it. SyncedTree starts the host, points a TestSite's settings at a new entry-point folder
 * and saves media and a list-item block directly through the content repository, so no sync runs.
 * Each test class creates its own tree in a field initialiser and disposes its site afterwards.
 * RenderingTests asks ContentRenderer for each item's controller result and checks the chosen
 * partial view, its model and the HTML. IndexJobTests runs the index job through the host's
 * scheduler and reads the search index, filtered by the entry point's guid.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Models.ViewModels;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Scheduler;
using EPiServer.Search;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// Synced content as the sync leaves it: below a new entry point a library folder with an image, a video, a
    /// draft and a subfolder holding a document, and a list folder with a block holding a list item's JSON from the site.
    /// </summary>
    public sealed class SyncedTree : IDisposable
    {
        public readonly IContentRepository Repo;
        public readonly TestSite Site;
        /// <summary>
        /// Links to the saved items, kept so that tests can load, route and render each one.
        /// </summary>
        public readonly ContentReference EntryPoint, Library, Image, Video, Document, Draft, Block;

        public SyncedTree()
        {
            Host.Start();
            Repo = ServiceLocator.Current.GetInstance<IContentRepository>();
            // Contacts.json gives the site one list item, and _site.json gives two of that list's
            // fields the titles the rendering tests expect as field names.
            Site = new TestSite()
                .Write("Contacts.json", @"[{""Title"":""Ann"",""Phone"":""555"",""Home"":{""Url"":""http://ann.example/"",""Description"":""Ann's page""}}]")
                .Write("_site.json", @"{""Lists"":{""Contacts"":{""Fields"":{""Phone"":""Phone number"",""Home"":""Home page""}}}}");
            var settings = Site.Use();
            // A guid suffix gives each tree its own entry point, so the index entries filtered by
            // its guid stay apart from those of other trees.
            EntryPoint = Host.NewFolder(ContentReference.GlobalBlockFolder, "SharePoint " + Guid.NewGuid().ToString("N"));
            settings.EntryPoint = EntryPoint;
            // The index tests later read these same settings through SharePointSettings.Current
            // and restore the entry point saved here.
            settings.Save();

            Library = Host.NewFolder(EntryPoint, "Docs - All Documents");
            Image = Media<SharepointImageFile>(Library, "a.png", Encoding.ASCII.GetBytes("\x89PNG picture"));
            Video = Media<SharepointVideoFile>(Library, "clip.mp4", Encoding.ASCII.GetBytes("video"));
            // Saved without publishing, so the draft is left out of the published content the
            // index job lists.
            Draft = Media<SharepointGenericMedia>(Library, "draft.txt", Encoding.ASCII.GetBytes("draft"), SaveAction.Save);
            // The document sits one level down, in Sub, so the index job has to reach subfolders
            // to list it.
            Document = Media<SharepointGenericMedia>(Host.NewFolder(Library, "Sub"), "report.pdf", Encoding.ASCII.GetBytes("pdf"));

            // The item is read back from the test site through the service, so the block's data
            // has the form the site returns.
            var list = new ListsViewsService().GetLists((int)ListBaseType.GenericList).Single(l => l.Title == "Contacts");
            var item = new ListsViewsService().GetItems(list, list.Views.First(), list.RootFolder).Single();
            item.ParentList = list;
            // The content type id from Type<T> makes GetDefault create a SharePointBlockData,
            // placed in a list folder of its own under the entry point.
            var block = Repo.GetDefault<SharePointBlockData>(Host.NewFolder(EntryPoint, "Contacts - All Items"), Type<SharePointBlockData>());
            ((IContent)block).Name = item.DisplayName;
            // The block stores the raw item data and the list id as strings.
            block.Json = new SharePointProcessorHelper().GetRawListItemData(item);
            block.ListID = list.Id.ToString();
            Block = Repo.Save((IContent)block, SaveAction.Publish, AccessLevel.FullAccess);
        }

        /// <summary>
        /// Looks up the registered content type id for a model class; GetDefault needs this id to
        /// create an item of that type.
        /// </summary>
        private static int Type<T>()
        {
            return ServiceLocator.Current.GetInstance<IContentTypeRepository>().Load(typeof(T)).ID;
        }

        /// <summary>
        /// Creates a media item of type T under parent, writes the bytes into a new blob in the
        /// item's container, with the extension taken from the name, and saves it. The action
        /// defaults to Publish, and only Draft passes Save.
        /// </summary>
        private ContentReference Media<T>(ContentReference parent, string name, byte[] bytes, SaveAction action = SaveAction.Publish) where T : MediaData
        {
            var media = Repo.GetDefault<MediaData>(parent, Type<T>());
            media.Name = name;
            var blob = BlobFactory.Instance.CreateBlob(media.BinaryDataContainer, Path.GetExtension(name));
            using (var stream = new MemoryStream(bytes)) blob.Write(stream);
            media.BinaryData = blob;
            return Repo.Save(media, action, AccessLevel.FullAccess);
        }

        /// <summary>
        /// Only the test site is disposed; the saved content stays in the repository, and trees
        /// stay apart only through their distinct entry points.
        /// </summary>
        public void Dispose()
        {
            Site.Dispose();
        }
    }

    /// <summary>The add-on's controllers and views render synced content through the host's renderer (J7).</summary>
    public class RenderingTests : IDisposable
    {
        /// <summary>
        /// Every partial view that the add-on's controllers pick lives under this folder.
        /// </summary>
        private const string Views = "~/Views/Shared/SharePoint/";
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own tree.
        /// </summary>
        private readonly SyncedTree _tree = new SyncedTree();
        private readonly ContentRenderer _renderer = ServiceLocator.Current.GetInstance<ContentRenderer>();

        public void Dispose()
        {
            _tree.Dispose();
        }

        /// <summary>
        /// Renders nothing: it asks ContentRenderer for the controller result, asserts that it is a
        /// partial view with the expected name and returns the model for the caller to check.
        /// </summary>
        private object Model(ContentReference link, string view)
        {
            var result = Assert.IsType<PartialViewResult>(_renderer.GetResult(_tree.Repo.Get<IContent>(link), null));
            Assert.Equal(Views + view, result.ViewName);
            return result.Model;
        }

        /// <summary>The URL must lead to the CMS copy, not to the SharePoint site.</summary>
        private void AssertCmsUrl(string url, ContentReference link)
        {
            // Routing the URL back must lead to the same media item, and the /globalassets/ prefix
            // shows that the URL points into the CMS's asset tree.
            var media = Assert.IsAssignableFrom<MediaData>(ServiceLocator.Current.GetInstance<UrlResolver>().Route(url));
            Assert.Equal(link, media.ContentLink);
            Assert.StartsWith("/globalassets/", url);
        }

        [Fact]
        public void MediaControllersGiveTheirViewsTheItemsCmsUrlAndName()
        {
            // Each media type gets its own view model and view: image, video, and the generic one
            // for other files such as the PDF.
            var image = Assert.IsType<ImageViewModel>(Model(_tree.Image, "Image.cshtml"));
            var video = Assert.IsType<VideoViewModel>(Model(_tree.Video, "Video.cshtml"));
            var document = Assert.IsType<GenericViewModel>(Model(_tree.Document, "Generic.cshtml"));

            Assert.Equal(new[] { "a.png", "clip.mp4", "report.pdf" }, new[] { image.Name, video.Name, document.Name });
            AssertCmsUrl(image.Url, _tree.Image);
            AssertCmsUrl(video.Url, _tree.Video);
            AssertCmsUrl(document.Url, _tree.Document);
        }

        [Fact]
        public void ListItemBlockShowsFieldsTitledByTheListWithLinksAndWithoutSystemFields()
        {
            var model = Assert.IsType<ListItemViewModel>(Model(_tree.Block, "ListItem.cshtml"));
            var fields = model.Fields;

            Assert.Equal("Ann", model.Name);
            // Only the list's own fields, titled by the list; the item's system fields are left out.
            Assert.Equal(new[] { "Title", "Phone number", "Home page" }, fields.Select(f => f.Name));
            Assert.Contains(fields, f => f.Name == "Title" && f.Value == "Ann");
            // A plain text field has an empty Url, while a link field gives its description as
            // Value and its address as Url.
            Assert.Contains(fields, f => f.Name == "Phone number" && f.Value == "555" && f.Url == "");
            Assert.Contains(fields, f => f.Name == "Home page" && f.Value == "Ann's page" && f.Url == "http://ann.example/");
        }

        [Fact]
        public void SyncedContentRendersToHtmlThroughTheViews()
        {
            var urls = ServiceLocator.Current.GetInstance<UrlResolver>();

            // Each media view is compared whole with the URL the resolver gives for the item, so
            // attribute order and the self-closing form both count.
            Assert.Equal("<img src=\"" + urls.GetUrl(_tree.Image) + "\" alt=\"a.png\" />", Render(_tree.Image));
            Assert.Equal("<video src=\"" + urls.GetUrl(_tree.Video) + "\" title=\"clip.mp4\" controls=\"controls\"></video>", Render(_tree.Video));
            Assert.Equal("<a href=\"" + urls.GetUrl(_tree.Document) + "\">report.pdf</a>", Render(_tree.Document));
            var item = Render(_tree.Block);
            Assert.Contains("<h3>Ann</h3>", item);
            Assert.Contains("<dt>Phone number</dt>", item);
            Assert.Contains("<dd>555</dd>", item);
            Assert.Contains("<dt>Home page</dt>", item);
            // The apostrophe in the link text comes out HTML-encoded, so the view writes encoded
            // values.
            Assert.Contains("<dd><a href=\"http://ann.example/\">Ann&#39;s page</a></dd>", item);
        }

        /// <summary>Renders the content into a response of its own, as a page renders a content item.</summary>
        private string Render(ContentReference link)
        {
            var output = new StringWriter();
            // The HttpContext over a SimpleWorkerRequest sends the response body into the
            // StringWriter above.
            var http = new HttpContextWrapper(new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "", "", output)));
            _renderer.Render(new ControllerContext { HttpContext = http }, _tree.Repo.Get<IContent>(link));
            // The response is buffered, so it must be flushed before the writer holds the rendered
            // HTML.
            http.Response.Flush();
            return output.ToString().Trim();
        }
    }

    /// <summary>The SharePoint content index job (J6) through the host's search.</summary>
    public class IndexJobTests : IDisposable
    {
        private readonly SyncedTree _tree = new SyncedTree();
        private readonly SearchHandler _search = ServiceLocator.Current.GetInstance<SearchHandler>();
        private readonly string _entryGuid;

        public IndexJobTests()
        {
            // Index entries below the entry point carry its content guid among their path nodes,
            // and Indexed filters by that guid.
            _entryGuid = _tree.Repo.Get<IContent>(_tree.EntryPoint).ContentGuid.ToString();
            // An entry left from content that is gone from below the entry point.
            _search.UpdateIndex(new IndexItem { Id = "stale-" + _entryGuid, Title = "gone.txt", VirtualPathNodes = ContentSearchHandler.GetVirtualPathNodes(_tree.EntryPoint, _tree.Repo).Concat(new[] { Guid.NewGuid().ToString() }).ToList() });
        }

        public void Dispose()
        {
            _tree.Dispose();
        }

        private string[] Indexed()
        {
            // Titles are sorted in ordinal order, so the capitalised item title sorts before
            // a.png, since 'A' (65) comes before 'a' (97), as the expected arrays assume.
            return _search.IndexedItems.Where(i => i.VirtualPathNodes.Contains(_entryGuid)).Select(i => i.Title).OrderBy(t => t, StringComparer.Ordinal).ToArray();
        }

        private static string Run()
        {
            var repository = ServiceLocator.Current.GetInstance<ScheduledJobRepository>();
            // Runs the job through the scheduler's executor and returns the message that Run gives
            // back, which the tests compare.
            return ServiceLocator.Current.GetInstance<ScheduledJobExecutor>().Run(repository.Get(typeof(SPContentIndexJob)));
        }

        [Fact]
        public void IndexJobReplacesTheEntriesBelowTheEntryPointWithItsPublishedContent()
        {
            // The stale entry is gone and the unpublished draft is absent: only the block, under
            // its item's name, and the three published media are indexed.
            Assert.Equal("The SharePoint content was indexed.", Run());
            Assert.Equal(new[] { "Ann", "a.png", "clip.mp4", "report.pdf" }, Indexed());
        }

        [Fact]
        public void WithoutEntryPointOrActiveSearchTheIndexStaysAndAMissingEntryPointFails()
        {
            var settings = SharePointSettings.Current;
            var search = SearchSettings.Config;
            try
            {
                // With search inactive, the job still reports success but the stale entry stays.
                SearchSettings.Config = new SearchSection { Active = false };
                Assert.Equal("The SharePoint content was indexed.", Run());
                Assert.Equal(new[] { "gone.txt" }, Indexed());
                SearchSettings.Config = search;

                // An empty entry point makes the job return an empty message and leaves the index
                // as it was.
                settings.EntryPoint = ContentReference.EmptyReference;
                Assert.Equal(string.Empty, Run());
                Assert.Equal(new[] { "gone.txt" }, Indexed());

                // An entry point with no content behind it makes the job report a failure, and the
                // index is still left as it was.
                settings.EntryPoint = new ContentReference(int.MaxValue);
                Assert.StartsWith("Indexing the SharePoint content failed: ", Run());
                Assert.Equal(new[] { "gone.txt" }, Indexed());
            }
            finally
            {
                // These settings outlive the test, so both are restored even when an assertion
                // fails.
                SearchSettings.Config = search;
                settings.EntryPoint = _tree.EntryPoint;
            }
        }
    }
}
