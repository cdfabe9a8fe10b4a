/*
 * Drives the "SharePoint Update" scheduled job, and SharepointToCmsUtilities directly, through the
 * started host and a locally served SharePoint site. The constructor writes a Docs library with
 * nested folders, including an Old folder holding a file also named Old. It also writes a News
 * list of three items behind a view with a row limit of 2 and a FSObjType filter. It then saves
 * settings naming the first view of every list of base type 1 and 0, under a new entry-point
 * folder. Sync runs the job and polls Tree's text rendering until the content settles. The utility
 * tests pass an Emitter that records messages instead of queueing them, and check FolderData
 * records. The last theory checks the message-thread setting in separate application domains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Messaging;
using EPiServer.ConnectForSharePoint.Messaging.InMemory;
using EPiServer.ConnectForSharePoint.Messaging.Messages;
using EPiServer.ConnectForSharePoint.Models;
using EPiServer.ConnectForSharePoint.Models.FileTypes;
using EPiServer.ConnectForSharePoint.Processor;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.Core;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// The "SharePoint Update" job (J4) and the trash handling (J5), through the host and SharePoint stand-ins.
    /// </summary>
    public class SyncTests : IDisposable
    {
        private readonly TestSite _site;
        private readonly IContentRepository _repo;
        private readonly SharePointSettings _settings;
        private readonly ContentReference _entryPoint;

        public SyncTests()
        {
            Host.Start();
            _repo = ServiceLocator.Current.GetInstance<IContentRepository>();
            _site = new TestSite()
                .Write("Docs/a.png", "png-1")
                .Write("Docs/clip.mp4", "video")
                .Write("Docs/Sub/b.txt", "hello")
                .Write("Docs/Sub/Deep/c.pdf", "pdf")
                .Write("Docs/Old/o.txt", "old")
                .Write("Docs/Old/Old", "named as its folder")
                .Write("News.json", News(@"{""Title"":""Two"",""Modified"":""2020-01-02T00:00:00Z""},{""Title"":""Three"",""Modified"":""2020-01-03T00:00:00Z""}"))
                .Write("_site.json", @"{""Lists"":{""News"":{""Views"":[{""Title"":""All Items"",""RowLimit"":2,
                    ""Where"":""<Eq><FieldRef Name=\""FSObjType\"" /><Value Type=\""Integer\"">0</Value></Eq>""}]}}}");
            _settings = _site.Use();
            // A random folder name gives each test its own entry point, so runs never share synced
            // content.
            _entryPoint = Host.NewFolder(ContentReference.GlobalBlockFolder, "Sync " + Guid.NewGuid().ToString("N"));
            var service = new ListsViewsService();
            // Selects the first view of every document library (1) and generic list (0) as
            // ";"-joined "listId~viewId" pairs, the form GetListAndViewIds splits.
            _settings.ListIds = string.Join(";", service.GetLists(1).Concat(service.GetLists(0)).Select(l => l.Id + "~" + l.Views.First().Id));
            _settings.EntryPoint = _entryPoint;
            // The folder name is stored beside the reference because the failure message and the
            // trash handling use it.
            _settings.EntryPointFolderName = _repo.Get<IContent>(_entryPoint).Name;
            _settings.Save();
        }

        public void Dispose()
        {
            _site.Dispose();
        }

        private static string News(string rest)
        {
            // Item One always comes first; rest supplies the remaining items inside the same JSON
            // array.
            return @"[{""Title"":""One"",""Body"":""First"",""Modified"":""2020-01-01T00:00:00Z""}," + rest + "]";
        }

        private static ScheduledJob Job
        {
            // Read again on each access, so HasLastExecutionFailed and LastExecutionMessage
            // reflect the latest run.
            get { return ServiceLocator.Current.GetInstance<ScheduledJobRepository>().Get("SharePoint Update"); }
        }

        /// <summary>
        /// Runs the job, then waits for the tree to settle: the job ends when the queue is empty, while the last
        /// document and list-item writes may still run on the thread manager's pool threads.
        /// </summary>
        private void Sync(string expected)
        {
            Assert.Equal("Completed.", ServiceLocator.Current.GetInstance<ScheduledJobExecutor>().Run(Job));
            var tree = Tree(_entryPoint);
            // Waits at most 100 × 100 ms, about ten seconds, for the pool threads before the final
            // comparison.
            for (var i = 0; i < 100 && tree != expected; i++)
            {
                Thread.Sleep(100);
                tree = Tree(_entryPoint);
            }
            Assert.Equal(expected, tree);
        }

        /// <summary>The content below a folder: name, model type, and the blob's text or the block's title.</summary>
        private string Tree(ContentReference parent, string indent = "")
        {
            var sb = new StringBuilder();
            // Ordering by name makes the text independent of the repository's child order; for
            // example a.png, clip.mp4, Old and Sub sort in that order.
            foreach (var child in _repo.GetChildren<IContent>(parent).OrderBy(c => c.Name))
            {
                sb.Append(indent).Append(child.Name).Append(" ").Append(child.GetType().Name);
                var media = child as MediaData;
                if (media != null && media.BinaryData != null)
                {
                    using (var reader = new StreamReader(media.BinaryData.OpenRead())) sb.Append(" ").Append(reader.ReadToEnd());
                }
                var block = child as SharePointBlockData;
                // A block's Json wraps items as d.results, and the first result's Title is what
                // the rendering shows.
                if (block != null) sb.Append(" ").Append(Newtonsoft.Json.Linq.JObject.Parse(block.Json)["d"]["results"][0]["Title"]);
                // Each level down adds one space of indent, matching the expected strings.
                sb.Append("\n").Append(Tree(child.ContentLink, indent + " "));
            }
            return sb.ToString();
        }

        private T Find<T>(string name) where T : IContent
        {
            // OfType filters before Single, so the folder Old and the file Old can each be found
            // by type without a duplicate-name failure.
            return _repo.GetDescendents(_entryPoint).Select(l => _repo.Get<IContent>(l)).OfType<T>().Single(c => c.Name == name);
        }

        private static IList<FolderData> Records()
        {
            return new FolderData().GetFolders().ToList();
        }

        /// <summary>
        /// Each list/view becomes a "List - View" folder, and media types follow the extension:
        /// .png gives an image, .mp4 a video, anything else generic media. News yields one block
        /// per item, and the view's FSObjType filter keeps only items, not folders.
        /// </summary>
        private const string FirstTree =
            "Docs - All Documents ContentFolder\n a.png SharepointImageFile png-1\n clip.mp4 SharepointVideoFile video\n" +
            " Old ContentFolder\n  o.txt SharepointGenericMedia old\n  Old SharepointGenericMedia named as its folder\n Sub ContentFolder\n  b.txt SharepointGenericMedia hello\n" +
            "  Deep ContentFolder\n   c.pdf SharepointGenericMedia pdf\n" +
            "News - All Items ContentFolder\n One SharePointBlockData One\n Three SharePointBlockData Three\n Two SharePointBlockData Two\n";

        [Fact]
        public void FirstSyncMirrorsTheViewsAndALaterSyncAppliesTheSitesChanges()
        {
            // First run: folders "List - View", subfolders, media by extension with bytes, list items over two pages
            // (each item's JSON read through the view, whose own filter is kept).
            Sync(FirstTree);
            var png = Find<SharepointImageFile>("a.png");
            var docs = new ListsViewsService().GetLists(1).Single();
            var news = new ListsViewsService().GetLists(0).Single();
            // The media's SharePointGUID is the GUID of the SharePoint item that holds the file
            // a.png.
            Assert.Equal(new ListsViewsService().GetAllItems(docs).Single(i => i.File != null && i.File.Name == "a.png").GUID.ToString(), png.SharePointGUID);
            // Compared to the second in UTC, which is the resolution of the "s" format.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(_site.Folder, "Docs/a.png")).ToString("s"), png.SharePointTimeLastModified.ToUniversalTime().ToString("s"));
            var one = Find<IContent>("One") as SharePointBlockData;
            Assert.Equal(news.Id.ToString(), one.ListID);
            Assert.Equal(news.Views.First().Id.ToString(), one.ViewID);
            Assert.Contains("\"Body\":\"First\"", one.Json);
            var folderIds = new HashSet<int>(Records().Select(r => r.RefId));
            // Every ContentFolder synced under the entry point must have a FolderData record.
            Assert.True(_repo.GetDescendents(_entryPoint).Where(l => _repo.Get<IContent>(l) is ContentFolder).All(l => folderIds.Contains(l.ID)));

            // The site changes: new bytes for a.png, c.pdf moved up into Sub (same item), Old gone, item Two edited,
            // item Three deleted; a user adds a folder under a list's folder.
            var clip = Find<SharepointVideoFile>("clip.mp4");
            _site.Write("Docs/a.png", "png-2");
            // Moving the write time a minute ahead marks a.png as modified since the first run.
            File.SetLastWriteTimeUtc(Path.Combine(_site.Folder, "Docs/a.png"), DateTime.UtcNow.AddMinutes(1));
            File.Move(Path.Combine(_site.Folder, "Docs/Sub/Deep/c.pdf"), Path.Combine(_site.Folder, "Docs/Sub/c.pdf"));
            var ids = Path.Combine(_site.Folder, "_ids.json");
            // Renaming the path entry in _ids.json keeps c.pdf's identity across the move, so the
            // job sees a moved item rather than a new one.
            File.WriteAllText(ids, File.ReadAllText(ids).Replace("\"Sub/Deep/c.pdf\"", "\"Sub/c.pdf\""));
            Directory.Delete(Path.Combine(_site.Folder, "Docs/Old"), true);
            // Item Three disappears and Two returns with a new title and a later Modified time.
            _site.Write("News.json", News(@"{""Title"":""Two edited"",""ID"":2,""Modified"":""2020-02-02T00:00:00Z""}"));
            var pdf = Find<SharepointGenericMedia>("c.pdf").ContentLink;
            // A folder a user adds under a list's folder has no FolderData record; the expected
            // tree below shows it removed.
            var mine = Host.NewFolder(Find<ContentFolder>("Docs - All Documents").ContentLink, "Mine");

            // After the second run, Old and its files are gone, c.pdf sits in Sub, Deep remains as
            // an empty folder, Three is deleted and Two is renamed.
            Sync("Docs - All Documents ContentFolder\n a.png SharepointImageFile png-2\n clip.mp4 SharepointVideoFile video\n" +
                 " Sub ContentFolder\n  b.txt SharepointGenericMedia hello\n  c.pdf SharepointGenericMedia pdf\n  Deep ContentFolder\n" +
                 "News - All Items ContentFolder\n One SharePointBlockData One\n Two edited SharePointBlockData Two edited\n");
            // The same ContentLink shows c.pdf was moved rather than deleted and recreated.
            Assert.Equal(pdf, Find<SharepointGenericMedia>("c.pdf").ContentLink);
            // Reference equality with the instances read before the second run checks that the
            // untouched video and item come back as the same objects.
            Assert.Same(clip, Find<SharepointVideoFile>("clip.mp4"));
            Assert.Same(one, Find<IContent>("One"));
            Assert.False(_repo.TryGet(mine, out IContent _));
            // Exactly one of the earlier folder records is gone, the one for Old; Deep keeps its
            // record.
            Assert.Equal(folderIds.Count - 1, Records().Count(r => folderIds.Contains(r.RefId)));
        }

        [Fact]
        public void AMissingOrDeletedEntryPointFailsTheJobWithTheLocalizedMessage()
        {
            // Deletes the entry point for good, bypassing the trash, before the job runs.
            _repo.Delete(_entryPoint, true);

            // The job's return value is not checked here; the outcome is read from the job's
            // stored state.
            ServiceLocator.Current.GetInstance<ScheduledJobExecutor>().Run(Job);

            Assert.True(Job.HasLastExecutionFailed);
            Assert.Equal("The entry point folder \"" + _settings.EntryPointFolderName + "\" is missing or in the trash. Choose a new entry point.", Job.LastExecutionMessage);
        }

        [Fact]
        public void TrashingASyncedFolderDropsItsRecordsAndTrashingTheEntryPointResetsIt()
        {
            Sync(FirstTree);
            var sub = Find<ContentFolder>("Sub").ContentLink;
            var deep = Find<ContentFolder>("Deep").ContentLink;
            var docs = Find<ContentFolder>("Docs - All Documents").ContentLink;
            var name = _settings.EntryPointFolderName;

            // Trashing Sub drops its record and Deep's, but leaves the records of other folders
            // and the entry-point setting alone.
            _repo.MoveToWastebasket(sub);

            Assert.DoesNotContain(Records(), r => r.RefId == sub.ID || r.RefId == deep.ID);
            Assert.Contains(Records(), r => r.RefId == docs.ID);
            Assert.Equal(_entryPoint, SharePointSettings.Current.EntryPoint);

            // Trashing the entry point drops every record below it and clears the setting. The old
            // name moves to PreviousEntryPointFolderName.
            _repo.MoveToWastebasket(_entryPoint);

            Assert.DoesNotContain(Records(), r => r.RefId == docs.ID);
            Assert.Equal(ContentReference.EmptyReference, SharePointSettings.Current.EntryPoint);
            Assert.Equal(string.Empty, SharePointSettings.Current.EntryPointFolderName);
            Assert.Equal(name, SharePointSettings.Current.PreviousEntryPointFolderName);
        }

        /// <summary>Records what the utilities emit instead of queueing it.</summary>
        private class Emitter : IMessageEmitterFactory
        {
            /// <summary>
            /// Messages in emit order. Kinds strips "SharePoint" and "Message" from each type name,
            /// so a type named SharePointFolderAddMessage would read FolderAdd.
            /// </summary>
            public readonly List<ISharePointMessage> Emitted = new List<ISharePointMessage>();
            public int QueueCount { get { return 0; } }
            public void Initialize(MessageHandlerRegistry registry) { }
            public void Clear() { }
            public void Emit<T>(SPListItem item) where T : ISharePointMessage, new() { Emitted.Add(new T { Item = item }); }
            public string Kinds { get { return string.Join(",", Emitted.Select(m => m.GetType().Name.Replace("SharePoint", "").Replace("Message", ""))); } }
        }

        private static SharepointGenericMedia Cms(Guid guid, int id)
        {
            // Builds an unsaved media object with only a GUID and a content id, enough for
            // matching against SharePoint items.
            return new SharepointGenericMedia { SharePointGUID = guid.ToString(), ContentLink = new ContentReference(id) };
        }

        [Fact]
        public void ItemsAreAddedOrUpdatedByWhetherTheCmsHoldsTheirGuidAndFoldersAreSkipped()
        {
            var utilities = new SharepointToCmsUtilities(ServiceLocator.Current);
            var emitter = new Emitter();
            Guid known = Guid.NewGuid(), knownItem = Guid.NewGuid();
            var cms = new IContent[] { Cms(known, 901), Cms(knownItem, 902) };
            var items = new[]
            {
                new SPListItem { GUID = Guid.NewGuid(), File = new SPFile { Name = "new.txt" } },
                new SPListItem { GUID = known, File = new SPFile { Name = "known.txt" } },
                new SPListItem { GUID = Guid.NewGuid() },
                new SPListItem { GUID = knownItem },
                new SPListItem { GUID = known, Folder = new SPFolder { Name = "f" } },
            };

            // An item with a File becomes ContentAdd or ContentUpdate, and an item without one
            // becomes ListItemAdd or ListItemUpdate, chosen by whether cms holds its GUID. The
            // folder item emits nothing, even though its GUID is known.
            foreach (var item in items) utilities.AddOrUpdateItem(emitter, item, cms);

            Assert.Equal("ContentAdd,ContentUpdate,ListItemAdd,ListItemUpdate", emitter.Kinds);
            // On an update, the matched CMS content's link is written onto the SharePoint item.
            Assert.Equal(new ContentReference(901), items[1].ContentLink);
            Assert.Equal(new ContentReference(902), items[3].ContentLink);
        }

        [Fact]
        public void FoldersAreUpdatedOnlyWhileTheirRecordAndCmsFolderExist()
        {
            var utilities = new SharepointToCmsUtilities(ServiceLocator.Current);
            var emitter = new Emitter();
            // The kept record points at a real CMS folder; the stale record points at content id
            // 987654, which has no folder behind it.
            var kept = new FolderData(Host.NewFolder(_entryPoint, "Kept").ID, Guid.NewGuid(), DateTime.Now, DateTime.Now);
            var stale = new FolderData(987654, Guid.NewGuid(), DateTime.Now, DateTime.Now);
            kept.Save();
            stale.Save();

            // An unknown GUID emits FolderAdd and returns null. The kept GUID emits FolderUpdate
            // and returns its folder. The stale GUID falls back to FolderAdd.
            Assert.Null(utilities.AddOrUpdateFolder(emitter, new SPListItem { GUID = Guid.NewGuid() }));
            Assert.Equal(kept.RefId, utilities.AddOrUpdateFolder(emitter, new SPListItem { GUID = kept.FolderGuid }).ID);
            Assert.Null(utilities.AddOrUpdateFolder(emitter, new SPListItem { GUID = stale.FolderGuid }));

            Assert.Equal("FolderAdd,FolderUpdate,FolderAdd", emitter.Kinds);
            // The stale record is removed, so a lookup by its GUID returns the RefId -1 sentinel.
            Assert.Equal(-1, new FolderData().GetFolder(stale.FolderGuid).RefId);
        }

        [Fact]
        public void CmsContentMissingFromSharePointIsDeletedByItsKindAndUnmappedFoldersAsUserAdded()
        {
            var utilities = new SharepointToCmsUtilities(ServiceLocator.Current);
            var emitter = new Emitter();
            Guid kept = Guid.NewGuid(), goneDoc = Guid.NewGuid(), goneItem = Guid.NewGuid();
            IContent block = new SharePointBlockData { SharePointGUID = goneItem.ToString() };
            block.ContentLink = new ContentReference(903);
            var cms = new[] { Cms(kept, 901), Cms(goneDoc, 902), block };

            // Only kept is still in SharePoint. goneDoc, a media item, yields ContentDelete, and
            // the block yields ListItemDelete; each message carries the GUID and content link.
            utilities.DeleteDocumentsAndItems(emitter, cms, new[] { new SPListItem { GUID = kept } });

            Assert.Equal("ContentDelete,ListItemDelete", emitter.Kinds);
            Assert.Equal(new[] { goneDoc, goneItem }, emitter.Emitted.Select(m => m.Item.GUID));
            Assert.Equal(new[] { 902, 903 }, emitter.Emitted.Select(m => m.Item.ContentLink.ID));

            var mapped = Host.NewFolder(_entryPoint, "Mapped");
            var added = Host.NewFolder(_entryPoint, "Added");
            new FolderData(mapped.ID, Guid.NewGuid(), DateTime.Now, DateTime.Now).Save();
            emitter.Emitted.Clear();

            // Mapped has a FolderData record and Added does not, so only Added is emitted for
            // deletion.
            utilities.RemoveUserAddedFolders(emitter, _entryPoint);

            Assert.Equal("FolderDelete", emitter.Kinds);
            Assert.Equal(added, emitter.Emitted[0].Item.ContentLink);
        }

        /// <summary>Builds a thread manager in an application domain whose configuration holds the setting.</summary>
        public class ThreadManagerProbe : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the other domain and returns only a string, so no exception object has
            /// to cross the domain boundary.
            /// </summary>
            public string Create()
            {
                try { new ProcessingThreadManager(); return null; }
                catch (Exception ex) { return ex.GetType().Name; }
            }
        }

        /// <summary>
        /// Unset, 1 and 16 construct without error; 0 and 17 fail with ArgumentException.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("1", null)]
        [InlineData("16", null)]
        [InlineData("0", "ArgumentException")]
        [InlineData("17", "ArgumentException")]
        public void MessageThreadsMustBeBetweenOneAndSixteen(string value, string error)
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings>" +
                (value == null ? "" : "<add key=\"EPiServer:Sharepoint:MessageThreads\" value=\"" + value + "\" />") + "</appSettings></configuration>");
            // Sharing the base directory lets the domain load the test assembly, while
            // ConfigurationFile makes the domain's appSettings come from the temp file.
            var domain = AppDomain.CreateDomain("threads", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                var probe = (ThreadManagerProbe)domain.CreateInstanceAndUnwrap(typeof(ThreadManagerProbe).Assembly.FullName, typeof(ThreadManagerProbe).FullName);
                Assert.Equal(error, probe.Create());
            }
            finally
            {
                // The domain is unloaded before its configuration file is deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
