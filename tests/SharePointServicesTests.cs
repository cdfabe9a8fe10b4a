/*
 * Runs ListsViewsService, FileStreamService and FilesFoldersService against a SharePoint server
 * that TestSite serves from a temporary folder. The folder holds a Docs library with a picture and
 * a nested text file, and a News list of five items; _site.json limits News' All Items view to two
 * rows. The constructor starts the host, builds the site on the token port and saves settings for
 * it. Dispose stops the server and deletes the folder, so each test gets a fresh site.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using EPiServer.ConnectForSharePoint.SPServices;
using EPiServer.ConnectForSharePoint.SPServices.REST;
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
            // The fixed token port lets app-only sign-ins in these tests reach this server for
            // their tokens.
            _site = new TestSite(TestSite.TokenPort)
                .Write("Docs/a.png", PictureBytes)
                .Write("Docs/Sub/b.txt", "hello")
                .Write("News.json", @"[{""Title"":""One""},{""Title"":""Two""},{""Title"":""Three""},{""Title"":""Four""},{""Title"":""Five""}]")
                .Write("_site.json", @"{""Lists"":{""News"":{""Views"":[{""Title"":""All Items"",""RowLimit"":2}]}}}");
            _site.Use();
        }

        public void Dispose()
        {
            _site.Dispose();
        }

        /// <summary>
        /// Single throws when no list, or more than one list, of that base type carries the title.
        /// </summary>
        private static SPList List(int baseType, string title)
        {
            return new ListsViewsService().GetLists(baseType).Single(l => l.Title == title);
        }

        [Fact]
        public void ListsComeWithTheirViewsByBaseType()
        {
            // DocumentLibrary yields only Docs and GenericList yields only News. The raw 1 and 0
            // used by the other tests ask for these same base types.
            var docs = new ListsViewsService().GetLists((int)ListBaseType.DocumentLibrary).Single();
            var news = new ListsViewsService().GetLists((int)ListBaseType.GenericList).Single();

            Assert.Equal("Docs", docs.Title);
            Assert.Equal("News", news.Title);
            Assert.Equal(new[] { "All Items" }, news.Views.Select(v => v.Title));
        }

        [Fact]
        public void PagedItemsFollowTheViewsRowLimitAndTheNextLinks()
        {
            var service = new ListsViewsService();
            var news = List(0, "News");
            string next;

            // With five items and a row limit of 2, the first call returns One and Two. The next
            // links then give Three and Four, then Five, and a null link ends the loop.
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

            // The parent is found by stripping the last segment: "/Docs/Sub" gives "/Docs".
            var parent = new FilesFoldersService().LoadParentFolder(new SPFolder { ServerRelativeUrl = "/Docs/Sub" });
            Assert.Equal("/Docs", parent.ServerRelativeUrl);
        }

        [Fact]
        public void OnlineCookieAndAppOnlySignInsReachTheSite()
        {
            // Use clears cached cookies, tokens and digests on each call, so the cookie sign-in
            // and then the app-only sign-in each start fresh.
            _site.Use(online: true);
            Assert.Equal("Docs", List(1, "Docs").Title);

            _site.Use(appOnly: true);
            Assert.Equal("Docs", List(1, "Docs").Title);
        }

        [Fact]
        public void TokensAndDigestsAreFetchedAgainWhenTheirTimeIsUpHoweverOftenTheyAreRead()
        {
            // Cached for a second: a token lives 6 seconds less 5, a digest 301 less 300.
            _site.Server.TokenLifetimeSeconds = 6;
            // The loop polls every 250 ms for 2.5 s, which is about ten reads across a one-second
            // cache lifetime, so at least two distinct tokens and digests must appear.
            _site.Server.FormDigestTimeoutSeconds = 301;
            var settings = _site.Use(appOnly: true);
            var service = new ListsViewsService();
            var headers = new NameValueCollection();
            var tokens = new HashSet<string>();
            var digests = new HashSet<string>();

            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(2.5); Thread.Sleep(250))
            {
                tokens.Add(SharePointHelper.GetOAuthResponse(settings).AccessToken);
                // With the digest flag true, the request's X-RequestDigest header is written into
                // the shared headers collection, where the loop reads it back.
                service.SendRequest(new RestJsonRequest("/_api/contextinfo", "POST"), null, headers, true);
                digests.Add(headers["X-RequestDigest"]);
            }

            Assert.True(tokens.Count > 1);
            Assert.True(digests.Count > 1);

            // Each retry of a failing request sends one digest, not one more.
            Assert.Throws<WebException>(() => service.SendRequestWithRetry(new RestJsonRequest("/_api/web/lists(guid'" + Guid.NewGuid() + "')"), null, headers, true));
            // The same headers object is reused from the loop. A single value shows the digest is
            // replaced on each attempt rather than appended to the NameValueCollection.
            Assert.Single(headers.GetValues("X-RequestDigest"));
        }

        [Fact]
        public void WrongPasswordAndUnknownListAreRefused()
        {
            var unknown = new ListsViewsService();
            // An unknown list id surfaces as a WebException whose response carries 404.
            var ex = Assert.Throws<WebException>(() => unknown.GetList(Guid.NewGuid().ToString()));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);

            _site.Use(password: "wrong");
            // ToList makes any deferred enumeration run inside Assert.Throws, where the 401 from
            // the wrong password is caught.
            ex = Assert.Throws<WebException>(() => new ListsViewsService().GetLists(1).ToList());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
        }
    }
}
