namespace EPiServer.ConnectForSharePoint.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;

    using Configuration;

    using EPiServer.Framework.Cache;
    using EPiServer.Logging;
    using EPiServer.ServiceLocation;

    using Microsoft.SharePoint.Client;

    using Models;

    using Newtonsoft.Json;

    using SPServices;

    /// <summary>
    /// The share point helper.
    /// </summary>
    public class SharePointHelper : ISharePointHelper
    {
        /// <summary>
        /// The default cookie container cache seconds.
        /// </summary>
        private const int DefaultCookieContainerCacheSeconds = 3600;

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// The service locator.
        /// </summary>
        private IServiceLocator _serviceLocator;

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointHelper"/> class.
        /// </summary>
        public SharePointHelper()
        {
            this._serviceLocator = ServiceLocator.Current;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointHelper"/> class.
        /// </summary>
        internal SharePointHelper(IServiceLocator locator)
        {
            this._serviceLocator = locator;
        }

        /// <summary>
        /// Gets the form digest value cache key.
        /// </summary>
        public static string FormDigestValueCacheKey
        {
            get
            {
                return string.Format("SharePointCache_{0}", "FormDigestValue");
            }
        }

        /// <summary>
        /// Gets the cookie container cache key.
        /// </summary>
        public static string CookieContainerCacheKey
        {
            get
            {
                return string.Format("SharePointCache_{0}", "CookieContainer");
            }
        }

        /// <summary>
        /// Gets the access token cache key.
        /// </summary>
        public static string AccessTokenCacheKey
        {
            get
            {
                return string.Format("SharePointCache_{0}", "AccessToken");
            }
        }

        /// <summary>
        /// Gets the registered services hub.
        /// </summary>
        public static IServicesHub SPServicesHub
        {
            get
            {
                return ServiceLocator.Current.GetInstance<IServicesHub>();
            }
        }

        /// <summary>
        /// Check to make sure mappingId is actually Tilda seperated.
        /// If not return null for the GetListAndViewIds method also update the log
        /// </summary>
        /// <param name="mappingId">Value to Check</param>
        /// <returns>An string array containing the list and view Id</returns>
        public string[] GetListAndViewIds(string mappingId)
        {
            // Null, empty or text without a tilde is logged and yields null, so callers must check
            // for null before indexing. Extra tildes give more than two parts, as Split keeps
            // every segment.
            if (string.IsNullOrEmpty(mappingId) || (!string.IsNullOrEmpty(mappingId) && !mappingId.Contains('~')))
            {
                _logger.Error("Invalid mapping Id value - mappingId: {0}", string.IsNullOrEmpty(mappingId) ? string.Empty : mappingId);
                return null;
            }

            // For "a~b" the result is ["a", "b"]: index 0 is the list id and index 1 is the view
            // id, matching the key format built in GetListViewPairs.
            return mappingId.Split('~');
        }

        /// <summary>
        /// Omits the SPList and SPView objects from the return List
        /// </summary>
        /// <param name="lists">List item from SP</param>
        /// <returns>An IEnumerable of KeyValuePair</returns>
        public IEnumerable<KeyValuePair<string, string>> GetSelectedListViewIds(IEnumerable<SPList> lists)
        {
            // Configured ids are separated by semicolons and empty entries are kept, so "x;;y"
            // yields "x", "", "y". A pair is kept only when its whole "listId~viewId" key equals
            // one of these entries exactly.
            var listIds = SharePointSettings.Current.ListIds.Split(new string[] { ";" }, StringSplitOptions.None);
            var data = SharePointHelper.GetListViewPairs(lists);
            return data.Where(li => listIds.Contains(li.Key));
        }

        /// <summary>
        /// Combines the SPList and SPView value together
        /// //Key -> [List].Id~[View].Id, Value -> [List].Title - [View].Title .
        /// </summary>
        /// <param name="lists">List item from SP.</param>
        /// <returns>An IEnumerable of KeyValuePair.</returns>
        public static IEnumerable<KeyValuePair<string, string>> GetListViewPairs(IEnumerable<SPList> lists)
        {
            // Only lists whose base template is a value of SupportedBaseTemplates are kept, and
            // hidden views are dropped. A list with no visible views adds no pairs. The result is
            // lazy and is evaluated again on each enumeration.
            var data = lists.Where(list => Enum.IsDefined(typeof(ConnectForSharePoint.SupportedBaseTemplates), list.BaseTemplate))
                            .SelectMany(spl => spl.Views.Where(view => !view.Hidden)
                            .Select(spv => new KeyValuePair<string, string>(string.Format("{0}~{1}", spl.Id, spv.Id), string.Format("{0} - {1}", spl.Title, spv.Title))));

            return data;
        }

        /// <summary>
        /// Groups the visible views of each supported list
        /// //Key -> [List].Id~[List].Title, Value -> the list's view pairs .
        /// </summary>
        /// <param name="lists">List item from SP.</param>
        /// <returns>A List of KeyValuePair.</returns>
        public static List<KeyValuePair<string, List<KeyValuePair<string, string>>>> GetListViewPairsData(IEnumerable<SPList> lists)
        {
            var data = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

            // The same template filter as GetListViewPairs, but here a supported list with no
            // visible views still adds an entry with an empty view list.
            var fullMapping = lists.Where(list => Enum.IsDefined(typeof(ConnectForSharePoint.SupportedBaseTemplates), list.BaseTemplate));

            foreach (var map in fullMapping)
            {
                var viewKeyPairs = new List<KeyValuePair<string, string>>();
                var listViews = map.Views.Where(views => !views.Hidden);

                foreach (var spListView in listViews)
                {
                    //Key -> [List].Id~[View].Id, Value -> [View].Title .
                    viewKeyPairs.Add(new KeyValuePair<string, string>(string.Format("{0}~{1}", map.Id, spListView.Id), spListView.Title));
                }

                // The outer key joins list id and title with a tilde, so GetListAndViewIds does
                // not apply to it when the title itself contains a tilde.
                data.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(string.Format("{0}~{1}", map.Id, map.Title), viewKeyPairs));
            }

            return data;
        }

        /// <summary>
        /// Gets the FedAuth and rtFa cookies
        /// </summary>
        /// <param name="spSettings">SharePointSettings</param>
        /// <returns><see cref="CookieContainer"/>A CookieContainer containing the FedAuth and rtFa cookies.</returns>
        public static CookieContainer GetCookies(SharePointSettings spSettings)
        {
            // The cached container is shared under one fixed key for every caller and every site,
            // so a change of settings takes effect only after the entry is evicted.
            var cookieContainer = CacheManager.Get(CookieContainerCacheKey) as CookieContainer;
            if (cookieContainer == null)
            {
                var latestCookies = GetLatestCookies(spSettings);
                if (latestCookies == null)
                {
                    var exception = new Exception("Cannot get the cookies, please check authenticate information.");
                    _logger.Error("Cannot get the cookies, please check authenticate information.", exception);
                    // The cache is left untouched on failure, so the next call tries to sign in
                    // again.
                    throw exception;
                }

                // Absolute expiry: the cookies are fetched again 3600 seconds after sign-in, even
                // while the container stays in use. Reading the entry back returns the instance
                // held by the cache.
                CacheManager.Insert(CookieContainerCacheKey, latestCookies, new CacheEvictionPolicy(TimeSpan.FromSeconds(DefaultCookieContainerCacheSeconds), CacheTimeoutType.Absolute));
                cookieContainer = CacheManager.Get(CookieContainerCacheKey) as CookieContainer;
            }

            return cookieContainer;
        }

        /// <summary>
        /// Gets latest FedAuth and rtFa cookies
        /// </summary>
        /// <param name="spSettings">SharePointSettings</param>
        /// <returns>A CookieContainer containing the available FedAuth and rtFa cookies.</returns>
        public static CookieContainer GetLatestCookies(SharePointSettings spSettings)
        {
            SecureString passWord = new SecureString();
            Uri Targeturi = new Uri(spSettings.SiteUrl);
            // SharePointOnlineCredentials takes a SecureString, so the plain configured password
            // is copied into one character by character.
            foreach (var c in spSettings.Password)
            {
                passWord.AppendChar(c);
            }

            var credentials = new SharePointOnlineCredentials(spSettings.Username, passWord);
            // The cookie header string is set against the site URI, so the cookies are sent only
            // to that host.
            var authCookieValue = credentials.GetAuthenticationCookie(Targeturi);
            var cookieContainer = new CookieContainer();
            cookieContainer.SetCookies(Targeturi, authCookieValue);
            return cookieContainer;
        }

        /// <summary>
        /// The get o auth response.
        /// </summary>
        /// <param name="spSettings">
        /// The sp Settings.
        /// </param>
        /// <returns>
        /// The <see cref="SharePointOAuthTokenResult"/>.
        /// </returns>
        public static SharePointOAuthTokenResult GetOAuthResponse(SharePointSettings spSettings)
        {
            // Only modern auth uses app-only tokens; for other modes the result is null and
            // callers must use another sign-in path.
            if (!spSettings.IsModernAuth)
            {
                return null;
            }

            // Check if Token exists in cache, if expires or doesn't exist reget.
            SharePointOAuthTokenResult SP = CacheManager.Get(AccessTokenCacheKey) as SharePointOAuthTokenResult;
            if (SP == null)
            {
                using (var wc = new WebClient())
                {
                    var hostname = new Uri(spSettings.SiteUrl).Host;
                    // The resource takes the form "<principal>/<host>@<realm>", where the host is
                    // taken from SiteUrl without scheme or path.
                    var SPResource = string.Format(
                       "00000003-0000-0ff1-ce00-000000000000/{0}@{1}",
                        hostname,
                        spSettings.Realm);

                    var replyForm = new System.Collections.Specialized.NameValueCollection
                    {
                        {"grant_type", "client_credentials"},
                        {"client_id", string.Format("{0}@{1}", spSettings.ClientId, spSettings.Realm)},
                        {"client_secret", spSettings.ClientSecret},
                        {"resource", SPResource}
                    };

                    // The appSetting, when set, points the token request at another address (for example a
                    // test site on this machine); it takes the realm as {0} too.
                    var requestUrl = string.Format(System.Configuration.ConfigurationManager.AppSettings["EPiServer:Sharepoint:TokenUrl"] ?? "https://accounts.accesscontrol.windows.net/{0}/tokens/OAuth/2", spSettings.Realm);

                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    // UploadValues form-encodes the collection and throws a WebException on an
                    // HTTP error status, so nothing is cached when the request fails.
                    byte[] response = wc.UploadValues(requestUrl, "POST", replyForm);

                    string responseText = Encoding.UTF8.GetString(response);

                    SP = JsonConvert.DeserializeObject<SharePointOAuthTokenResult>(responseText);
                    // The cache lifetime is the token lifetime minus 5 seconds, so with ExpiresIn
                    // "3600" the lifetime is 3595. An ExpiresIn of 5 or less gives a zero or
                    // negative span.
                    var Expiration = Convert.ToInt32(SP.ExpiresIn) - 5;

                    // The expiry is absolute, so reads do not keep the entry beyond the token's
                    // real expiry.
                    CacheManager.Insert(AccessTokenCacheKey, SP, new CacheEvictionPolicy(TimeSpan.FromSeconds(Expiration), CacheTimeoutType.Absolute));
                }
            }

            return SP;
        }

        /// <summary>
        /// Gets a CredentialCache with available Network Credetials
        /// </summary>
        /// <param name="spSettings">Sharepoint Settings</param>
        /// <returns>A CredentialCache with Network Crendentials</returns>
        public static CredentialCache GetCredentialCache(SharePointSettings spSettings)
        {
            // A new cache is built on every call and holds NTLM credentials scoped to SiteUrl
            // only.
            return new CredentialCache
                {
                    { new Uri(spSettings.SiteUrl), "NTLM", new NetworkCredential(spSettings.Username, spSettings.Password) }
                };
        }

        /// <summary>
        /// Checks to see if the username passed is a SharePoint Online (onmicrosoft.com) account.
        /// </summary>
        /// <param name="username">The username</param>
        /// <returns>True or False</returns>
        public static bool IsConnectToSharePointOnline(string username)
        {
            // Matches a username ending in "@<single label>.onmicrosoft.com" in any case; a
            // subdomain with a dot before onmicrosoft does not match.
            var matchOnlineIdPattern = new Regex(
            @"@[^\s\.]+\.onmicrosoft\.com$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            return matchOnlineIdPattern.IsMatch(username);
        }

        /// <summary>
        /// Retrieves a Paginated list of SPListItems and returns a SPListItem collection, also returns the next to be queried paginated item.
        /// </summary>
        /// <param name="list">The List properties.</param>
        /// <param name="view">The View Properties.</param>
        /// <param name="folder">The Folder properties.</param>
        /// <param name="nextUri">The next to be paginated query url</param>
        /// <returns>An enumerable of SPListItems</returns>
        public IEnumerable<SPListItem> GetPagedItems(SPList list, SPListView view, SPFolder folder, out string nextUri)
        {
            // The service is resolved on every call, so a registration replaced in the container
            // takes effect without building a new helper.
            var svc = _serviceLocator.GetInstance<IListsViewsService>();
            return svc.GetPagedItems(list, view, folder, out nextUri);
        }

        /// <summary>
        /// Retrieves a Paginated list of SPListItems and returns a SPListItem collection, also returns the next to be queried paginated item.
        /// </summary>
        /// <param name="list">The List properties.</param>
        /// <param name="Uri">The paginated query url.</param>
        /// <param name="nextUri">The next to be paginated query url</param>
        /// <returns>An enumerable of SPListItems</returns>
        public IEnumerable<SPListItem> GetNextPagedItems(SPList list, string Uri, out string nextUri)
        {
            var svc = _serviceLocator.GetInstance<IListsViewsService>();

            return svc.GetNextPagedItems(list, Uri, out nextUri);
        }
    }
}
