using System;
using System.IO;
using System.Linq;
using System.Text;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Providers;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.ConnectForSharePoint.Rest;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.ServiceLocation;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// Live mode: the content provider and blob provider the tests' App.config registers. There it has no entry point,
    /// so the other tests' entry points show only their own content; here it gets the add-on's entry point, as a site
    /// configured for live mode gives it.
    /// </summary>
    public class LiveModeTests : IDisposable
    {
        private static readonly byte[] TextBytes = Encoding.ASCII.GetBytes("hello from SharePoint");
        private static ContentReference _entryPoint;
        private readonly TestSite _site;
        private readonly IContentRepository _repository;
        private readonly SharePointMediaProvider _provider;
        private readonly SharePointSettings _settings;

        public LiveModeTests()
        {
            Host.Start();
            _repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            _site = new TestSite()
                .Write("Docs/Sub/b.txt", TextBytes)
                .Write("Docs/a.png", Image(System.Drawing.Imaging.ImageFormat.Png, System.Drawing.Color.Red, 64, 32))
                .Write("_site.json", @"{""Tags"":{""/Docs/a.png"":[""Cats"",""Dogs""]}}");
            _settings = _site.Use();
            if (_entryPoint == null)
            {
                _entryPoint = Host.NewFolder(ContentReference.GlobalBlockFolder, "SharePoint live");
            }
            _settings.EntryPoint = _entryPoint;
            var docs = new ListsViewsService().GetLists((int)ListBaseType.DocumentLibrary).Single();
            _settings.ListIds = docs.Id + "~" + docs.Views.Single().Id;
            _settings.Save();

            // The provider shows under the add-on's entry point, with the mapping of this site.
            _provider = ContentProviderHelper.SharePointMediaProvider;
            _provider.ContentCache.RebuildMapping();
            ServiceLocator.Current.GetInstance<IContentProviderManager>().ProviderMap.AddProvider("sharepointcontent", _provider, () => SharePointSettings.Current.EntryPoint);
        }

        public void Dispose()
        {
            // An empty mapping leaves no entries whose expiry would ask the next tests' sites for this one's lists.
            _settings.ListIds = string.Empty;
            _provider.ContentCache.RebuildMapping();
            ServiceLocator.Current.GetInstance<IContentProviderManager>().ProviderMap.AddProvider("sharepointcontent", _provider);
            _site.Dispose();
        }

        private static byte[] Image(System.Drawing.Imaging.ImageFormat format, System.Drawing.Color color, int width, int height)
        {
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                for (var x = 0; x < width; x++)
                    for (var y = 0; y < height; y++) bitmap.SetPixel(x, y, color);
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        private static byte[] Read(EPiServer.Framework.Blobs.Blob blob)
        {
            using (var stream = blob.OpenRead())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        [Fact]
        public void BrowsesFromTheEntryPointDownToAFileAndReadsItsBytes()
        {
            var list = _repository.GetChildren<IContent>(_entryPoint).Single();
            Assert.Equal("Docs - All Documents", list.Name);
            Assert.Equal("sharepointcontent", list.ContentLink.ProviderName);

            var children = _repository.GetChildren<IContent>(list.ContentLink).ToList();
            Assert.Equal(new[] { "a.png", "Sub" }, children.Select(c => c.Name));
            var sub = children.OfType<ContentFolder>().Single();
            Assert.Equal(list.ContentLink, sub.ParentLink);

            var file = _repository.GetChildren<MediaData>(sub.ContentLink).Single();
            Assert.Equal("b.txt", file.Name);
            Assert.Equal(VersionStatus.Published, file.Status);
            Assert.Equal(TextBytes, Read(file.BinaryData));
            // In edit mode the host hands out the blob by its id alone.
            Assert.Equal(TextBytes, Read(EPiServer.Framework.Blobs.BlobFactory.Instance.GetBlob(file.BinaryData.ID)));

            Assert.Equal(list.ContentLink, _provider.LookupList(_settings.ListIds));
            Assert.Equal(file.ContentLink, _repository.Save((IContent)file.CreateWritableClone(), SaveAction.Publish));
            var draft = _repository.GetDefault<ContentFolder>(sub.ContentLink);
            Assert.Equal(sub.ContentLink, draft.ParentLink);

            // Once the file is gone from SharePoint, reading it drops its mapping; saving the item still answers its link.
            File.Delete(Path.Combine(_site.Folder, "Docs/Sub/b.txt"));
            Assert.Empty(Read(file.BinaryData));
            Assert.Equal(file.ContentLink, _repository.Save((IContent)file.CreateWritableClone(), SaveAction.Publish));
        }

        [Fact]
        public void AnExpiredMappingIsRebuiltFromTheChangedSite()
        {
            var list = _provider.LookupList(_settings.ListIds);
            var sub = _repository.GetChildren<ContentFolder>(list).Single();
            Assert.Single(_repository.GetChildren<MediaData>(sub.ContentLink));

            _site.Write("Docs/c.txt", "new");
            File.Delete(Path.Combine(_site.Folder, "Docs/Sub/b.txt"));
            // The mapping is kept for the configured minutes (three at least); the cache then rebuilds it from the site.
            Assert.Equal(new[] { "a.png", "Sub" }, _repository.GetChildren<IContent>(list).Select(c => c.Name));
            var deadline = DateTime.Now.AddMinutes(SharePointSection.Instance.ExpirationInMinutes + 1);
            while (DateTime.Now < deadline && _repository.GetChildren<IContent>(sub.ContentLink).Any()) System.Threading.Thread.Sleep(2000);

            Assert.Empty(_repository.GetChildren<IContent>(sub.ContentLink));
            Assert.Equal(new[] { "a.png", "c.txt", "Sub" }, _repository.GetChildren<IContent>(list).Select(c => c.Name));
        }

        private byte[] Thumbnail(ThumbnailOptions option)
        {
            _settings.ThumbnailOption = option;
            return Read(_repository.GetChildren<ImageData>(_provider.LookupList(_settings.ListIds)).Single().Thumbnail);
        }

        [Fact]
        public void ImagesCarryTheThumbnailTheOptionAsksFor()
        {
            var placeholder = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "modules/_protected/EPiServer.ConnectForSharePoint/ClientResources/Images/DefaultThumbnail.png"));
            Assert.Equal(placeholder, Thumbnail(ThumbnailOptions.GenericThumbnailForAll));

            // Without a SharePoint thumbnail: the placeholder, or one made from the picture by the host's image service.
            Assert.Equal(placeholder, Thumbnail(ThumbnailOptions.OnlySharePointThumbnail));
            var made = Thumbnail(ThumbnailOptions.CreateThumbnailForAll);
            Assert.NotEqual(placeholder, made);

            // SharePoint's own thumbnail in _t wins under both options that look for it.
            _site.Write("Docs/_t/a_png.jpg", Image(System.Drawing.Imaging.ImageFormat.Jpeg, System.Drawing.Color.Blue, 96, 96));
            var fromSharePoint = Thumbnail(ThumbnailOptions.OnlySharePointThumbnail);
            Assert.NotEqual(placeholder, fromSharePoint);
            Assert.NotEqual(made, fromSharePoint);
            Assert.Equal(fromSharePoint, Thumbnail(ThumbnailOptions.CreateThumbnailForAll));
        }

        [Fact]
        public void SharePointTagsBecomeTheItemsCategories()
        {
            var categories = ServiceLocator.Current.GetInstance<CategoryRepository>();
            if (categories.Get("Cats") == null) categories.Save(new Category("Cats", "Cats"));
            var image = _repository.GetChildren<ImageData>(_provider.LookupList(_settings.ListIds)).Single();
            Assert.Null(image.Category);

            new SharePointContentStore().Get(image.ContentLink.ID);

            // Dogs has no category of its name, so only Cats is kept.
            Assert.Equal(new[] { categories.Get("Cats").ID }, _repository.Get<ImageData>(image.ContentLink).Category);
        }
    }
}
