/*
 * Feeds fixed SharePoint REST replies in verbose OData form through the add-on's deserialiser and
 * mappers, and checks the models they produce. SPRestClient turns a lists reply and a single-item
 * reply into JSON models, and each nested part (list, views, root folder, file, folder) goes
 * through its own mapper. A third test gives SharePointProcessorHelper a field dictionary and a
 * raw item reply, and checks which fields come out, in what order and with which values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Mappers;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Rest;
using EPiServer.ConnectForSharePoint.Rest.Models;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// The add-on's readers of SharePoint's REST replies (odata=verbose), on replies as the site sends them.
    /// </summary>
    public class ReplyParsingTests
    {
        /// <summary>
        /// One document library with an expanded root folder, two views (the second hidden, with
        /// scope 1) and a Fields entry that is left deferred.
        /// </summary>
        private const string ListsReply = @"{""d"":{""results"":[{
            ""__metadata"":{""id"":""x"",""uri"":""http://sp/_api/Web/Lists(guid'5d2f6f3a-0000-4000-8000-000000000001')"",""type"":""SP.List""},
            ""BaseTemplate"":101,""BaseType"":1,""Created"":""2024-01-02T03:04:05Z"",""Description"":""Files"",""Hidden"":false,
            ""Id"":""5d2f6f3a-0000-4000-8000-000000000001"",""ItemCount"":3,""LastItemDeletedDate"":""2024-01-03T00:00:00Z"",
            ""LastItemModifiedDate"":""2024-01-04T00:00:00Z"",""Title"":""Docs"",
            ""Fields"":{""__deferred"":{""uri"":""http://sp/_api/Web/Lists(guid'5d2f6f3a-0000-4000-8000-000000000001')/Fields""}},
            ""RootFolder"":{""__metadata"":{""type"":""SP.Folder""},""ItemCount"":3,""Name"":""Docs"",""ServerRelativeUrl"":""/Docs"",
                ""TimeCreated"":""2024-01-02T03:04:05Z"",""TimeLastModified"":""2024-01-04T00:00:00Z""},
            ""Views"":{""results"":[
                {""__metadata"":{""type"":""SP.View""},""Hidden"":false,""Id"":""5d2f6f3a-0000-4000-8000-0000000000a1"",""Title"":""All Documents"",""Scope"":0,""ViewQuery"":""<OrderBy />""},
                {""__metadata"":{""type"":""SP.View""},""Hidden"":true,""Id"":""5d2f6f3a-0000-4000-8000-0000000000a2"",""Title"":""Hidden"",""Scope"":1}]}
            }]}}";

        /// <summary>
        /// The File part is expanded and has a space in its name, while Folder is only a deferred
        /// link.
        /// </summary>
        private const string ItemReply = @"{""d"":{
            ""__metadata"":{""id"":""y"",""uri"":""http://sp/_api/Web/Lists(guid'5d2f6f3a-0000-4000-8000-000000000001')/Items(4)"",""type"":""SP.Data.DocsItem""},
            ""FileSystemObjectType"":0,""Id"":4,""ID"":4,""GUID"":""5d2f6f3a-0000-4000-8000-0000000000f4"",""Title"":null,
            ""Created"":""2024-01-02T03:04:05Z"",""Modified"":""2024-02-02T03:04:05Z"",""EncodedAbsUrl"":""http://sp/Docs/a%20b.png"",
            ""File"":{""__metadata"":{""type"":""SP.File""},""Exists"":true,""Length"":""12"",""Level"":1,""Name"":""a b.png"",
                ""ServerRelativeUrl"":""/Docs/a b.png"",""TimeCreated"":""2024-01-02T03:04:05Z"",""TimeLastModified"":""2024-02-02T03:04:05Z"",""Title"":""""},
            ""Folder"":{""__deferred"":{""uri"":""http://sp/_api/Web/Lists(guid'5d2f6f3a-0000-4000-8000-000000000001')/Items(4)/Folder""}}}}";

        [Fact]
        public void ListReplyMapsToListWithViewsAndRootFolder()
        {
            // A collection reply nests its entries under d.results.
            var reply = new SPRestClient().Deserialize<JsonListCollection>(ListsReply).d.results.Single();

            var list = new SPListMapper().Map(reply);
            // Views keep the order of the reply, so index 1 is the hidden one.
            var views = new SPViewMapper().MapList(reply.Views.results).ToList();
            var root = new SPFolderMapper().Map(reply.RootFolder);

            Assert.Equal(new Guid("5d2f6f3a-0000-4000-8000-000000000001"), list.Id);
            Assert.Equal("Docs", list.Title);
            Assert.Equal(101, list.BaseTemplate);
            Assert.Equal(3, list.ItemCount);
            Assert.Equal(new[] { "All Documents", "Hidden" }, views.Select(v => v.Title));
            Assert.True(views[1].Hidden);
            Assert.Equal(1, views[1].Scope);
            Assert.Equal("/Docs", root.ServerRelativeUrl);
        }

        [Fact]
        public void ItemReplyMapsFileAndLeavesDeferredFolderOut()
        {
            // A single entity sits directly under d, with no results array.
            var reply = new SPRestClient().Deserialize<JsonListItem>(ItemReply).d;

            var item = new SPListItemMapper().Map(reply);
            var file = new SPFileMapper().Map(reply.File);
            // Folder holds only __deferred, so the folder mapper gives null rather than an empty
            // folder.
            var folder = new SPFolderMapper().Map(reply.Folder);

            Assert.Equal(4, item.Id);
            // Converted to UTC before being compared with the Z-suffixed time in the reply.
            Assert.Equal(new DateTime(2024, 2, 2, 3, 4, 5), item.Modified.ToUniversalTime());
            // The server-relative URL keeps the plain space, unlike the percent-encoded absolute
            // URL in the same reply.
            Assert.Equal("/Docs/a b.png", file.ServerRelativeUrl);
            Assert.Null(folder);
        }

        [Fact]
        public void RawListItemDataGivesTitledFieldsAndSkipsSystemAndDeferredOnes()
        {
            Host.Start();
            // Keys are the fields' internal names and Title holds the display names. The reply
            // carries Body as OData__Body, and the helper still matches it to the Body entry, so
            // it comes out titled Body text.
            var fields = new Dictionary<string, SPFieldItem>
            {
                { "Title", new SPFieldItem { Title = "Title" } },
                { "Link", new SPFieldItem { Title = "Web site" } },
                { "Body", new SPFieldItem { Title = "Body text" } }
            };
            const string raw = @"{""d"":{""results"":[{
                ""__metadata"":{""type"":""SP.Data.NewsListItem""},""FileSystemObjectType"":0,""Id"":1,""ID"":1,
                ""Author"":{""__deferred"":{""uri"":""http://sp/x/Author""}},
                ""Title"":""Hello"",""OData__Body"":""Text"",""Link"":{""__metadata"":{""type"":""SP.FieldUrlValue""},""Description"":""Example"",""Url"":""http://example.org/""},
                ""Created"":""2024-01-02T03:04:05Z"",""Modified"":""2024-01-02T03:04:05Z""}]}}";

            // The deferred Author and the system fields, such as __metadata, Id, ID,
            // FileSystemObjectType, Created and Modified, do not appear in the result.
            var result = new SharePointProcessorHelper().ParseRawListItemData(fields, raw);

            // Order follows the reply, not the dictionary: Title, then OData__Body, then Link,
            // although the dictionary lists Link before Body.
            Assert.Equal(new[] { "Title", "Body text", "Web site" }, result.Select(f => f.Name));
            Assert.Equal("Hello", result[0].Value);
            Assert.Equal("Text", result[1].Value);
            // A URL field value gives its Description both as Value and as Description, with the
            // address in Url.
            Assert.Equal("Example", result[2].Value);
            Assert.Equal("http://example.org/", result[2].Url);
            Assert.Equal("Example", result[2].Description);
            // An empty results array gives an empty list.
            Assert.Empty(new SharePointProcessorHelper().ParseRawListItemData(fields, @"{""d"":{""results"":[]}}"));
        }
    }
}
