/*
 * Checks the key and mapping-URL strings that ModelWrapper builds from a list, a view and an
 * optional item, and how WebHelper strips characters from names. Every case shares one list rooted
 * at /Docs and one view, and uses a fresh item with Id 7 under /Docs/Sub.
 */
using System;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Models;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    public class ModelTests
    {
        private static readonly SPList List = new SPList { Id = Guid.NewGuid(), RootFolder = new SPFolder { ServerRelativeUrl = "/Docs" } };
        private static readonly SPListView View = new SPListView { Id = Guid.NewGuid() };

        private static SPListItem Item()
        {
            return new SPListItem
            {
                Id = 7,
                File = new SPFile { ServerRelativeUrl = "/Docs/Sub/a.png" },
                Folder = new SPFolder { ServerRelativeUrl = "/Docs/Sub" }
            };
        }

        [Fact]
        public void UniqueKeyJoinsListViewAndItem()
        {
            // Without an item the key stops at list and view; with one, the item's Id follows
            // another tilde, as in listId~viewId~7.
            Assert.Equal(List.Id + "~" + View.Id, new ModelWrapper(List, View, null).UniqueKey());
            Assert.Equal(List.Id + "~" + View.Id + "~7", new ModelWrapper(List, View, Item()).UniqueKey());
        }

        [Fact]
        public void MappingUrlPrefixesTheViewToFileFolderOrRootFolder()
        {
            // With true as the fourth argument the file's URL is used; otherwise the item's folder
            // is used, or the root folder when the item is null. Without a view the result is
            // empty.
            Assert.Equal(View.Id + "~/Docs/Sub/a.png", new ModelWrapper(List, View, Item(), true).ToMappingUrl());
            Assert.Equal(View.Id + "~/Docs/Sub", new ModelWrapper(List, View, Item()).ToMappingUrl());
            Assert.Equal(View.Id + "~/Docs", new ModelWrapper(List, View, null).ToMappingUrl());
            Assert.Equal(string.Empty, new ModelWrapper(List, null, Item()).ToMappingUrl());
        }

        [Fact]
        public void StripUrlSpecialCharactersKeepsLettersDigitsDotsAndUnderscores()
        {
            // Space, hyphen, question mark and slash are dropped, and null gives an empty string.
            Assert.Equal("myfile1_a.doc", WebHelper.StripUrlSpecialCharacters("my file-1_a.doc?/"));
            Assert.Equal(string.Empty, WebHelper.StripUrlSpecialCharacters(null));
        }
    }
}
