// Stand-in for SharePoint's client library (sign-in only): the add-on calls nothing of it but
// SharePointOnlineCredentials, as SharePointHelper.GetLatestCookies does. Instead of the online
// identity service it posts the user and password to the site's own sign-in address, which the
// SharePoint site stand-in (stubs/SharePointServer) answers with the cookie it then requires.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class SharePointOnlineCredentials : ICredentials
    {
        public const string SignInPath = "/_signin";

        private readonly string _username;
        private readonly SecureString _password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            _username = username;
            _password = password;
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return null;
        }

        /// <summary>
        /// Signs in at the site's host and returns the cookie ("name=value") it answered with.
        /// </summary>
        public string GetAuthenticationCookie(Uri url)
        {
            var form = new NameValueCollection { { "username", _username }, { "password", Plain(_password) } };
            using (var client = new WebClient())
            {
                // A refused sign-in throws the server's 401 as a WebException.
                client.UploadValues(new Uri(url, SignInPath), "POST", form);
                var setCookie = client.ResponseHeaders[HttpResponseHeader.SetCookie];
                return string.IsNullOrEmpty(setCookie) ? null : setCookie.Split(';')[0];
            }
        }

        private static string Plain(SecureString value)
        {
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }
    }
}
