/*
 * Tests how SharePointHelper pairs SharePoint lists with their views. Lists() builds a fixed set
 * of four lists for each test: Docs (template 101) and News (template 100); a calendar (template
 * 106) that the helper drops; and Pictures (template 109), whose only view is hidden. The tests
 * check which list/view pairs survive and how keys join ids with "~". The last test saves global
 * settings and resets them in finally, so later tests start from defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    public class SharePointHelperTests
    {
        private static readonly Guid Docs = new Guid("11111111-1111-1111-1111-111111111111");
        private static readonly Guid News = new Guid("22222222-2222-2222-2222-222222222222");
        private static readonly Guid AllDocs = new Guid("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa");
        private static readonly Guid HiddenView = new Guid("bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb");
        private static readonly Guid AllItems = new Guid("cccccccc-cccc-cccc-cccc-cccccccccccc");

        /// <summary>
        /// Builds a new list on each call, so a test that changes a list or view cannot affect
        /// another test.
        /// </summary>
        private static List<SPList> Lists()
        {
            return new List<SPList>
            {
                new SPList { Id = Docs, Title = "Docs", BaseTemplate = 101, Views = new[]
                {
                    new SPListView { Id = AllDocs, Title = "All Documents" },
                    new SPListView { Id = HiddenView, Title = "Hidden", Hidden = true }
                } },
                new SPList { Id = News, Title = "News", BaseTemplate = 100, Views = new[] { new SPListView { Id = AllItems, Title = "All Items" } } },
                // A calendar (106) is no supported template.
                new SPList { Id = Guid.NewGuid(), Title = "Calendar", BaseTemplate = 106, Views = new[] { new SPListView { Id = Guid.NewGuid(), Title = "Month" } } },
                new SPList { Id = Guid.NewGuid(), Title = "Pictures", BaseTemplate = 109, Views = new[] { new SPListView { Id = Guid.NewGuid(), Title = "Hidden", Hidden = true } } }
            };
        }

        [Fact]
        public void ListViewPairsKeepVisibleViewsOfSupportedLists()
        {
            // Only two pairs survive. The hidden Docs view is dropped, the calendar is dropped for
            // its template, and Pictures has no visible view. Each key is "listId~viewId" and each
            // value is "List - View".
            var pairs = SharePointHelper.GetListViewPairs(Lists()).ToList();

            Assert.Equal(new[] { Docs + "~" + AllDocs, News + "~" + AllItems }, pairs.Select(p => p.Key));
            Assert.Equal(new[] { "Docs - All Documents", "News - All Items" }, pairs.Select(p => p.Value));
        }

        [Fact]
        public void ListViewPairsDataGroupsViewsAndKeepsListsWithoutVisibleViews()
        {
            // The grouped form keys each list as "listId~Title". Pictures stays with an empty view
            // group, while the calendar is gone, so the template decides whether a list appears
            // and hidden views only empty its group.
            var data = SharePointHelper.GetListViewPairsData(Lists());

            // Pictures gets a new Guid on each Lists() call, so its key is read back from the
            // result and only its "~Pictures" suffix is checked.
            Assert.Equal(new[] { Docs + "~Docs", News + "~News", data[2].Key }, data.Select(d => d.Key));
            Assert.EndsWith("~Pictures", data[2].Key);
            Assert.Equal(Docs + "~" + AllDocs, data[0].Value.Single().Key);
            Assert.Equal("All Documents", data[0].Value.Single().Value);
            Assert.Empty(data[2].Value);
        }

        [Fact]
        public void ListAndViewIdsSplitOnTildeAndRejectOtherKeys()
        {
            // Exactly one "~" yields two parts. A key without "~", or a null string, gives null
            // rather than throwing.
            Assert.Equal(new[] { "list", "view" }, "list~view".GetListAndViewIds());
            Assert.Null("listview".GetListAndViewIds());
            Assert.Null(((string)null).GetListAndViewIds());
        }

        [Fact]
        public void SelectedListViewIdsFollowTheSavedSettings()
        {
            Host.Start();
            // ListIds holds ";"-separated "listId~viewId" pairs. The second pair names Docs'
            // hidden view, which GetListViewPairs never yields, so it cannot be matched.
            var settings = new SharePointSettings { ListIds = News + "~" + AllItems + ";" + Docs + "~" + HiddenView };
            settings.Save();
            try
            {
                var selected = Lists().GetSelectedListViewIds().ToList();

                // The hidden view is no pair, so only the news view stays selected.
                Assert.Equal(new[] { News + "~" + AllItems }, selected.Select(p => p.Key));
            }
            finally
            {
                // Runs even when an assertion fails, so the saved selection does not leak into
                // other tests.
                settings.Reset();
            }
        }
    }
}
