/*
 * Creates a temporary folder as the content of a SharePoint site, serves it with SharePointServer
 * under fixed credentials, and points the add-on's saved settings at it. The Write overloads
 * create parent directories and return the instance, so files can be chained onto a new site. Use
 * must run before any service call, because it saves the site URL and sign-in mode. Dispose stops
 * the server, then deletes the folder.
 */
using System;
using System.IO;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.Framework.Cache;
using SharePointStandIn;

namespace EPiServer.ConnectForSharePoint.Tests
{
    /// <summary>
    /// A small SharePoint site made in a temporary folder and served by the site stand-in, with the
    /// add-on's settings pointing at it.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public const string User = "bob@contoso.onmicrosoft.com";
        public const string Password = "secret-pw";
        public const string ClientId = "c0ffee00-0000-4000-8000-000000000001";
        public const string ClientSecret = "app-secret";
        public const string Realm = "11111111-2222-4333-8444-555555555555";
        /// <summary>The port the tests' App.config names in its token address.</summary>
        public const int TokenPort = 47981;

        public string Folder { get; private set; }
        public SharePointServer Server { get; private set; }

        /// <summary>
        /// The port goes to the server as given; tests that need app-only tokens pass TokenPort.
        /// </summary>
        public TestSite(int port = 0)
        {
            // A new folder name per instance keeps concurrent or leftover sites apart.
            Folder = Path.Combine(Path.GetTempPath(), "spsite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Server = new SharePointServer(Folder, User, Password, ClientId, ClientSecret, Realm, port).Start();
        }

        public TestSite Write(string relativePath, string text)
        {
            var path = Path.Combine(Folder, relativePath);
            // For a top-level file such as "News.json" the directory is Folder itself, and
            // creating an existing directory does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return this;
        }

        public TestSite Write(string relativePath, byte[] bytes)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return this;
        }

        /// <summary>Saves settings for this site in the given sign-in mode, as the admin page does, and drops cached sign-ins.</summary>
        public SharePointSettings Use(bool online = false, bool appOnly = false, string password = Password)
        {
            // The global settings object is changed and saved, so only one site can be in use at a
            // time.
            var settings = SharePointSettings.Current;
            settings.SiteUrl = Server.SiteUrl;
            settings.Username = User;
            settings.Password = password;
            settings.IsSharePointOnline = online;
            settings.IsModernAuth = appOnly;
            settings.ClientId = ClientId;
            settings.ClientSecret = ClientSecret;
            settings.Realm = Realm;
            settings.Save();
            // Without clearing these caches, a cookie, token or digest from the previous mode or
            // site would be reused.
            CacheManager.Remove(SharePointHelper.CookieContainerCacheKey);
            CacheManager.Remove(SharePointHelper.AccessTokenCacheKey);
            CacheManager.Remove(SharePointHelper.FormDigestValueCacheKey);
            return settings;
        }

        public void Dispose()
        {
            Server.Dispose();
            // Deletion is best effort: an IOException, for example from a file still held open, is
            // ignored so Dispose does not fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
