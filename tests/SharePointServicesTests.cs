using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// The add-on's SharePoint services against the site stand-in, signed in as the settings say.
    /// </summary>
    public class SharePointServicesTests : IDisposable
    {
        private static readonly byte[] PictureBytes = Encoding.ASCII.GetBytes("\x89PNG picture bytes");
        private readonly TestSite _site;

        public SharePointServicesTests()
        {
            Host.Start();
            _site = new TestSite(TestSite.TokenPort)
                .Write("Docs/a.png", PictureBytes)
                .Write("Docs/Sub/b.txt", "hello")
                .Write("News.json", @"[{""Title"":""One"",""Body"":""First"",""Link"":{""Url"":""http://example.org/"",""Description"":""Example""}},
                                       {""Title"":""Two""},{""Title"":""Three""},{""Title"":""Four""},{""Title"":""Five""}]")
                .Write("_site.json", @"{""Lists"":{""News"":{""Views"":[{""Title"":""All Items"",""RowLimit"":2}],
                                                    ""Fields"":{""Body"":""Body text"",""Link"":""Web site""}}},
                                        ""Tags"":{""/Docs/a.png"":[""Cats"",""Dogs""]}}");
            _site.Use();
        }

        public void Dispose()
        {
            _site.Dispose();
        }

        private static SPList List(int baseType, string title)
        {
            return new ListsViewsService().GetLists(baseType).Single(l => l.Title == title);
        }

        [Fact]
        public void ListsComeWithTheirViewsAndRootFolderByBaseType()
        {
            var docs = new ListsViewsService().GetLists((int)ListBaseType.DocumentLibrary).Single();
            var news = new ListsViewsService().GetLists((int)ListBaseType.GenericList).Single();

            Assert.Equal("Docs", docs.Title);
            Assert.Equal("/Docs", docs.RootFolder.ServerRelativeUrl);
            Assert.Contains(docs.Views, v => v.Title == "All Documents");
            Assert.Equal("News", news.Title);
            Assert.Equal(new[] { "All Items" }, news.Views.Select(v => v.Title));
        }

        [Fact]
        public void PagedItemsFollowTheViewsRowLimitAndTheNextLinks()
        {
            var service = new ListsViewsService();
            var news = List(0, "News");
            string next;

            var titles = service.GetPagedItems(news, news.Views.Single(), news.RootFolder, out next).Select(i => i.Title).ToList();
            Assert.Equal(2, titles.Count);
            while (next != null)
            {
                var page = service.GetNextPagedItems(news, next, out next).ToList();
                Assert.InRange(page.Count, 1, 2);
                titles.AddRange(page.Select(i => i.Title));
            }

            Assert.Equal(new[] { "One", "Two", "Three", "Four", "Five" }, titles);
        }

        [Fact]
        public void FileBytesAndParentFolderComeFromTheSite()
        {
            using (var stream = new FileStreamService().GetFileSteam("/Docs/a.png"))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Assert.Equal(PictureBytes, copy.ToArray());
            }

            var parent = new FilesFoldersService().LoadParentFolder(new SPFolder { ServerRelativeUrl = "/Docs/Sub" });
            Assert.Equal("/Docs", parent.ServerRelativeUrl);
        }

        [Fact]
        public void ItemJsonReadsWithTheListsFieldTitles()
        {
            var news = List(0, "News");
            var first = new ListsViewsService().GetItems(news, news.Views.Single(), news.RootFolder).Single(i => i.Title == "One");
            first.ParentList = news;

            var fields = new ListsViewsService().GetFieldItemDictionary(news.Id);
            var json = new FileStreamService().GetListItemJsonData(first);
            var parsed = new SharePointProcessorHelper().ParseRawListItemData(fields, json);

            Assert.Equal("Body text", fields["Body"].Title);
            Assert.Contains(parsed, f => f.Name == "Body text" && f.Value == "First");
            Assert.Contains(parsed, f => f.Name == "Web site" && f.Url == "http://example.org/" && f.Value == "Example");
        }

        [Fact]
        public void OnlineCookieAndAppOnlySignInsReachTheSite()
        {
            _site.Use(online: true);
            Assert.Equal("Docs", List(1, "Docs").Title);

            _site.Use(appOnly: true);
            Assert.Equal("Docs", List(1, "Docs").Title);
        }

        [Fact]
        public void WrongPasswordAndUnknownListAreRefused()
        {
            var unknown = new ListsViewsService();
            var ex = Assert.Throws<WebException>(() => unknown.GetList(Guid.NewGuid().ToString()));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);

            _site.Use(password: "wrong");
            ex = Assert.Throws<WebException>(() => new ListsViewsService().GetLists(1).ToList());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
        }

        [Fact]
        public void TagsBecomeTheCategoriesOfTheSameName()
        {
            var categories = ServiceLocator.Current.GetInstance<CategoryRepository>();
            if (categories.Get("Cats") == null)
            {
                categories.Save(new Category("Cats", "Cats"));
            }
            var docs = List(1, "Docs");
            var item = new ListsViewsService().GetItems(docs, docs.Views.First(), docs.RootFolder).Single(i => i.File != null && i.File.Name == "a.png");

            var tags = new TagsService().GetTagsForListItem(item.EncodedAbsUrl);

            Assert.Equal(new[] { categories.Get("Cats").ID }, tags.ToArray());
        }
    }
}
