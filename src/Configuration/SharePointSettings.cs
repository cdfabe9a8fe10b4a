/*
 * Keeps the connector's configuration as a record in the Episerver Dynamic Data Store and holds
 * one instance in a static cache. Current fills that cache lazily from the store, Save writes a
 * record and makes it the cached instance, and Reset empties the cache so the next read of Current
 * goes back to the store. ExpirationTime is not stored; it is read from SharePointSection on each
 * access.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Core;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace EPiServer.ConnectForSharePoint.Configuration
{
    [ExcludeFromCodeCoverage]
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class SharePointSettings : IDynamicData
    {
        /// <summary>
        /// Shared by Current, Save and Reset; null means the next read of Current loads from the
        /// store.
        /// </summary>
        internal static SharePointSettings _currentSettings;

        public Identity Id { get; set; }

        public string SiteUrl { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ListIds { get; set; }

        public ContentReference EntryPoint { get; set; }

        public string EntryPointFolderName { get; set; }

        public string PreviousEntryPointFolderName { get; set; }

        public bool UseSelectedFolder { get; set; }

        public bool IsSharePointOnline { get; set; }

        public bool IsModernAuth { get; set; }

        public ThumbnailOptions ThumbnailOption { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Realm { get; set; }

        public double ExpirationTime => SharePointSection.Instance.ExpirationInMinutes;
        
        public static SharePointSettings Current
        {
            get
            {
                if (_currentSettings == null)
                {
                    var store = DynamicDataStoreFactory.Instance.GetStore(typeof(SharePointSettings));
                    // When the store holds several records, the one with the highest StoreId wins,
                    // so records 3 and 7 give record 7. An empty store gives a default instance
                    // that is cached but not saved.
                    _currentSettings = store.LoadAll<SharePointSettings>().OrderByDescending(x => x.Id.StoreId).FirstOrDefault() ?? new SharePointSettings();
                }
                return _currentSettings;
            }
        }

        public SharePointSettings()
        {
            SiteUrl = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            ClientId = string.Empty;
            ClientSecret = string.Empty;
            Realm = string.Empty;
            ListIds = string.Empty;
            EntryPoint = ContentReference.EmptyReference;
            EntryPointFolderName = string.Empty;
            ThumbnailOption = ThumbnailOptions.GenericThumbnailForAll;
            UseSelectedFolder = true;
        }

        public void Save()
        {
            var store = DynamicDataStoreFactory.Instance.GetStore(typeof(SharePointSettings));
            store.Save(this);
            _currentSettings = this;
        }

        public void Reset()
        {
            // This is an instance method, but it clears the cache for every caller.
            _currentSettings = null;
        }
    }
}
