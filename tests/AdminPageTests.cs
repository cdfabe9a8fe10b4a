using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EPiServer.ConnectForSharePoint.Processor;
using EPiServer.ConnectForSharePoint.SPServices.REST;
using EPiServer.ConnectForSharePoint.Web;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Xunit;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// The admin page's static rules (J2, J3): the entry point's folder path with the new-folder option, and the
    /// queue count its page method answers while a sync runs.
    /// </summary>
    public class AdminPageTests
    {
        public AdminPageTests()
        {
            Host.Start();
        }

        [Fact]
        public void EntryPointFolderNameIsThePathBelowTheGlobalAssetsRootWithTheNewFolder()
        {
            var media = Host.NewFolder(ContentReference.GlobalBlockFolder, "Media");
            var team = Host.NewFolder(media, "Team");

            Assert.Equal("SysGlobalAssets", SharePointConfiguration.GetEntryPointFolderName(ContentReference.GlobalBlockFolder.ID.ToString()));
            Assert.Equal("SysGlobalAssets/Media", SharePointConfiguration.GetEntryPointFolderName(media.ID.ToString()));
            Assert.Equal("SysGlobalAssets/Media/Team/SharePoint", SharePointConfiguration.GetEntryPointFolderName(team.ID.ToString(), true, "SharePoint"));
            Assert.Equal("SysGlobalAssets/Media/Team", SharePointConfiguration.GetEntryPointFolderName(team.ID.ToString(), false, "SharePoint"));
        }

        /// <summary>
        /// The sync that Save starts is held in its first request for items by a server that answers nothing:
        /// meanwhile the page shows one item waiting, and none once the run has failed and ended.
        /// </summary>
        [Fact]
        public void QueueCountShowsARunningSyncUntilItEnds()
        {
            var processor = ServiceLocator.Current.GetInstance<IMetaDataProcessor>();
            using (var site = new TestSite().Write("Docs/a.txt", "a"))
            {
                var settings = site.Use();
                var list = new ListsViewsService().GetLists((int)ListBaseType.DocumentLibrary).Single();
                settings.ListIds = list.Id + "~" + list.Views.First().Id;
                settings.EntryPoint = Host.NewFolder(ContentReference.GlobalBlockFolder, "Queue " + Guid.NewGuid().ToString("N"));

                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                var held = new List<TcpClient>();
                var accepting = new Thread(() =>
                {
                    try { while (true) lock (held) held.Add(silent.AcceptTcpClient()); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true };
                accepting.Start();
                settings.SiteUrl = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
                settings.Save();
                try
                {
                    processor.BeginProcessing(settings.ListIds, new[] { list });
                    var watch = Stopwatch.StartNew();
                    while (held.Count == 0 && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(20);

                    Assert.NotEmpty(held);
                    Assert.Equal("1", SharePointConfiguration.getCurrentQueCount());
                }
                finally
                {
                    silent.Stop();
                    lock (held) held.ForEach(c => c.Close());
                }

                var ending = Stopwatch.StartNew();
                while (processor.IsRunning() && ending.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
                Assert.Equal("0", SharePointConfiguration.QueueCount);
            }
        }
    }
}
