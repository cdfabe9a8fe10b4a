using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using EPiServer.ConnectForSharePoint.Configuration;
using EPiServer.ConnectForSharePoint.Helpers;
using EPiServer.ConnectForSharePoint.Rest.Requests;
using Newtonsoft.Json;

namespace EPiServer.ConnectForSharePoint.Rest
{
    /// <summary>
    /// Sends REST requests to the configured SharePoint site with its sign-in: an app-only bearer
    /// token for modern auth, the SharePoint Online cookies for an online site, or NTLM credentials
    /// for an on-premises site.
    /// </summary>
    public class SPRestClient
    {
        private readonly SharePointSettings _settings;

        /// <summary>
        /// A client for the saved settings, read again on each request.
        /// </summary>
        public SPRestClient()
        {
        }

        /// <summary>
        /// A client for the given settings, such as those being tested on the admin page.
        /// </summary>
        public SPRestClient(SharePointSettings settings)
        {
            _settings = settings;
        }

        protected SharePointSettings Settings
        {
            get { return _settings ?? SharePointSettings.Current; }
        }

        /// <summary>
        /// Sends the request and returns the reply's text. An error status throws a WebException.
        /// </summary>
        public virtual string SendRequest(IRestRequest requestInfo, string requestBody, NameValueCollection headers)
        {
            return WebHelper.GetResponseString(CreateRequest(requestInfo, requestBody, headers));
        }

        /// <summary>
        /// Sends the request and returns the reply's body as a stream, which the caller disposes.
        /// </summary>
        public virtual Stream GetResponseStream(IRestRequest requestInfo, string requestBody, NameValueCollection headers)
        {
            return WebHelper.GetResponseStream(CreateRequest(requestInfo, requestBody, headers));
        }

        public virtual TResult Deserialize<TResult>(string responseString)
        {
            return JsonConvert.DeserializeObject<TResult>(responseString);
        }

        private WebRequest CreateRequest(IRestRequest requestInfo, string requestBody, NameValueCollection headers)
        {
            var settings = Settings;
            var requestUrl = requestInfo.EncodedUrl;
            Uri absoluteUri;
            // A server relative path is put under the site; an absolute link from a reply is kept.
            if (!(Uri.TryCreate(requestUrl, UriKind.Absolute, out absoluteUri)
                  && (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)))
            {
                requestUrl = WebHelper.CombineUrl(settings.SiteUrl, requestUrl);
            }

            var webRequest = WebHelper.CreateRequest(requestUrl, requestInfo.RequestMethod, headers);

            if (settings.IsModernAuth)
            {
                var token = SharePointHelper.GetOAuthResponse(settings);
                webRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + token.AccessToken;
            }
            else if (settings.IsSharePointOnline)
            {
                ((HttpWebRequest)webRequest).CookieContainer = SharePointHelper.GetCookies(settings);
            }
            else
            {
                webRequest.Credentials = SharePointHelper.GetCredentialCache(settings);
            }

            // Only a GET goes without a body; a POST without one sends an empty body.
            if (webRequest.Method != "GET")
            {
                var body = Encoding.UTF8.GetBytes(requestBody ?? string.Empty);
                webRequest.ContentLength = body.Length;
                using (var requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }

            return webRequest;
        }
    }
}
