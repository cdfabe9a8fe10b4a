/*
 * Helpers for HTTP calls to SharePoint. CreateRequest builds an HttpWebRequest with OData verbose
 * JSON defaults, and the response helpers read the reply as a UTF-8 string or hand back the raw
 * stream. The URL helpers filter characters against a whitelist and join paths.
 * StripUrlSpecialCharacters uses a 65536-entry lookup table that is built on first use and then
 * cached in a static field.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    public static class WebHelper
    {
        #region Fields
        private static bool[] _validCharactersLookup;
        #endregion Fields

        #region Methods
        /// <summary>
        /// Returns a WebRequest 
        /// </summary>
        /// <param name="headerNameValues">Be sure to use System.Net.HttpResponseHeader when entering header name</param>
        /// <param name="requestType">GET, POST, PUT, DELETE</param>
        public static WebRequest CreateRequest(string requestUrl, string requestType, NameValueCollection headerNameValues, string acceptType = "application/json;odata=verbose")
        {
            // The cast throws InvalidCastException when the URL scheme does not yield an
            // HttpWebRequest, for example a file URL.
            var httpRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
            httpRequest.Method = string.IsNullOrEmpty(requestType) ? "GET" : requestType;
            // The content type is always verbose JSON; only the Accept header follows acceptType.
            httpRequest.ContentType = "application/json;odata=verbose";
            httpRequest.Accept = acceptType;

            httpRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";

            if (headerNameValues != null && headerNameValues.Count > 0)
                httpRequest.Headers.Add(headerNameValues);

            return httpRequest;
        }

        public static string GetResponseString(WebRequest webRequest)
        {
            return GetResponseString(webRequest.GetResponse());
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public static Stream GetResponseStream(WebRequest webRequest)
        {
            var webResponse = webRequest.GetResponse();
            return webResponse.GetResponseStream();
        }

        public static string StripUrlSpecialCharacters(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            var validCharacters = GetValidCharacters();
            // The buffer is sized to the input because filtering can only shorten it; the final
            // string uses only the filled part.
            var result = new char[url.Length];

            int resultIndex = 0;
            foreach (char character in url)
            {
                // Each char indexes the table directly, so any code from 0 to 65535 is in range.
                // For "my file-1.pdf" the space and hyphen are dropped, giving "myfile1.pdf".
                if (validCharacters[character])
                {
                    result[resultIndex] = character;
                    resultIndex++;
                }
            }

            return new string(result, 0, resultIndex);
        }

        public static string CombineUrl(string baseUrl, string requestPath)
        {
            if (!requestPath.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase))
                return UriSupport.Combine(baseUrl, requestPath);

            return requestPath;
        }
        #endregion Methods

        #region Private Methods

        private static string GetResponseString(WebResponse webResponse)
        {
            // Reads the entire body as UTF-8, whatever charset the response declares.
            using (Stream responseStream = webResponse.GetResponseStream())
            {
                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Allows letters, digits, '.' and '_'
        /// </summary>
        /// <returns></returns>
        private static bool[] GetValidCharacters()
        {
            if (_validCharactersLookup != null)
                return _validCharactersLookup;

            // The table has one entry for each char, 0 to 65535.
            var result = new bool[ushort.MaxValue + 1];
            for (char character = '0'; character <= '9'; character++)
            {
                result[character] = true;
            }

            for (char character = 'A'; character <= 'Z'; character++)
            {
                result[character] = true;
            }

            for (char character = 'a'; character <= 'z'; character++)
            {
                result[character] = true;
            }

            result['.'] = true;
            result['_'] = true;

            return _validCharactersLookup = result;
        }
        #endregion Private Methods
    }
}
