/*
 * These tests exercise the SharePoint admin page, SharePointConfiguration, against a TestSite
 * folder that site.Use() makes the configured site. The nested AdminPage class makes the page
 * usable outside a real request: it creates the page's control fields, fills in the connection
 * settings, and builds an HttpContext with a session holding the password. It then runs Validate
 * and Save_Click and returns the text of the message panel. Content mirrored by the started sync
 * is polled through IContentRepository with WaitFor. The queue test stalls the sync on a loopback
 * listener that accepts but never answers, and releases it by closing the sockets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.ConnectForSharePoint.Configuration;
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
        /// <summary>
        /// xUnit creates a new instance for each test, so Host.Start runs before every test.
        /// </summary>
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
            // With true, the given folder name is added to the path; with false, it is left out
            // even though a name is passed.
            Assert.Equal("SysGlobalAssets/Media/Team/SharePoint", SharePointConfiguration.GetEntryPointFolderName(team.ID.ToString(), true, "SharePoint"));
            Assert.Equal("SysGlobalAssets/Media/Team", SharePointConfiguration.GetEntryPointFolderName(team.ID.ToString(), false, "SharePoint"));
        }

        /// <summary>The admin page as a postback runs it: the designer's controls, and the password the session keeps.</summary>
        private class AdminPage : SharePointConfiguration
        {
            private readonly string _password;

            public AdminPage(SharePointSettings settings)
            {
                // Every non-public instance field of SharePointConfiguration whose type is a
                // Control gets a new instance from its parameterless constructor. This lets the
                // validators and the click handler find controls instead of nulls.
                foreach (var field in typeof(SharePointConfiguration).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                    field.SetValue(this, Activator.CreateInstance(field.FieldType));
                _password = settings.Password;
                ServerUrl.Text = settings.SiteUrl;
                Username.Text = settings.Username;
                RBBasicAuth.Checked = true;
                // A ListView needs a control with the ID "itemPlaceholder" in its layout template,
                // so each template adds only that placeholder.
                lvLists.LayoutTemplate = lvLists.ItemTemplate = new ItemPlaceholder();
            }

            /// <summary>The list view's templates: only the place its items go.</summary>
            private class ItemPlaceholder : ITemplate
            {
                public void InstantiateIn(Control container) { container.Controls.Add(new PlaceHolder { ID = "itemPlaceholder" }); }
            }

            /// <summary>Save with the entry point and the views the page's script puts in its hidden field, in a request with a
            /// session; the message shown.</summary>
            public string Save(ContentReference entryPoint, string selectedViews)
            {
                EntryPoint.Text = entryPoint.ID.ToString();
                hdnSelectedViews.Value = selectedViews;
                // Page.Session goes through the context, so a bare request and a response writing
                // to TextWriter.Null are enough here.
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
                // This attaches an in-process session with a 20-minute timeout, marked as new, so
                // the page has a session to read.
                SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("admin", new SessionStateItemCollection(),
                    new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
                Session["sharepoint-user-password"] = _password;
                try
                {
                    // Validate runs before the handler, as in a postback, so the page's validators
                    // have been checked when Save_Click runs.
                    Validate();
                    Save_Click(null, EventArgs.Empty);
                }
                finally
                {
                    // The context is cleared even if the handler throws, so no later test sees
                    // this request.
                    HttpContext.Current = null;
                }
                // The message is the text of every Literal inside the Panels of MessagePanel,
                // joined with no separator.
                return string.Concat(MessagePanel.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Literal>()).Select(l => l.Text));
            }
        }

        private static void WaitFor(Func<bool> done)
        {
            // This polls every 50 ms and stops after 30 seconds without failing; the assertions
            // that follow report a condition that never came true.
            for (var watch = Stopwatch.StartNew(); !done() && watch.Elapsed < TimeSpan.FromSeconds(30); ) Thread.Sleep(50);
        }

        [Fact]
        public void SaveStoresTheSelectedViewsAndStartsASyncOrSavesWithNoListSelected()
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            using (var site = new TestSite().Write("Docs/a.txt", "a"))
            {
                var settings = site.Use();
                var list = new ListsViewsService().GetLists((int)ListBaseType.DocumentLibrary).Single();
                var key = list.Id + "~" + list.Views.First().Id;
                // A new GUID in the folder name keeps each run's entry point separate from others
                // in the same host.
                settings.EntryPoint = Host.NewFolder(ContentReference.GlobalBlockFolder, "Save " + Guid.NewGuid().ToString("N"));
                settings.Save();

                Assert.Equal("The settings are saved and a synchronization has started.", new AdminPage(settings).Save(settings.EntryPoint, key + ","));
                Assert.Equal(key, SharePointSettings.Current.ListIds);
                Func<IEnumerable<string>> mirrored = () => repository.GetDescendents(settings.EntryPoint).Select(l => repository.Get<IContent>(l).Name);
                WaitFor(() => mirrored().Contains("a.txt"));
                // The sync mirrors the library as a folder named after the list and view, "Docs -
                // All Documents", which holds the file a.txt.
                Assert.Equal(new[] { "Docs - All Documents", "a.txt" }, mirrored());

                Assert.Equal("The settings are saved, but no list is selected.", new AdminPage(settings).Save(settings.EntryPoint, ""));
                Assert.Equal(string.Empty, SharePointSettings.Current.ListIds);
                // With no list selected, the saved ListIds is empty and the mirrored content under
                // the entry point goes away.
                WaitFor(() => !mirrored().Any());
                Assert.Empty(mirrored());
            }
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

                // Port 0 lets the system choose a free port. The listener accepts connections but
                // never reads or writes, so the sync's first request waits.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                var held = new List<TcpClient>();
                var accepting = new Thread(() =>
                {
                    // AcceptTcpClient throws once Stop is called, which ends this loop and the
                    // thread.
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
                    // While the request hangs, the page reports one item waiting.
                    Assert.Equal("1", SharePointConfiguration.getCurrentQueCount());
                }
                finally
                {
                    // Stopping the listener and closing the held sockets makes the pending request
                    // fail, so the run can end.
                    silent.Stop();
                    lock (held) held.ForEach(c => c.Close());
                }

                WaitFor(() => !processor.IsRunning());
                // Once the processor reports it is no longer running, the count goes back to "0".
                Assert.Equal("0", SharePointConfiguration.QueueCount);
            }
        }
    }
}
