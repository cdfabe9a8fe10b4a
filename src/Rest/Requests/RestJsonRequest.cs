using System;
using System.Linq;

namespace EPiServer.ConnectForSharePoint.Rest.Requests
{
    /// <summary>
    /// A SharePoint REST API request answered in verbose JSON. Each argument is an OData query
    /// option without its "$" ("select=...", "expand=...", "filter=..."), so the arguments
    /// "select=Id" and "expand=File" give the query "$select=Id&amp;$expand=File". The path is
    /// server relative, or absolute (such as a __next or __metadata link), and is kept whole.
    /// </summary>
    public class RestJsonRequest : IRestRequest
    {
        public RestJsonRequest(string restApiPath, string method = "GET", params string[] arguments)
        {
            RestApiPath = restApiPath;
            RequestMethod = string.IsNullOrEmpty(method) ? "GET" : method;
            QueryClause = arguments == null
                ? string.Empty
                : string.Join("&", arguments.Where(argument => !string.IsNullOrEmpty(argument)).Select(argument => "$" + argument));
        }

        public string QueryClause { get; private set; }

        public string RestApiPath { get; private set; }

        /// <summary>
        /// The path with the escaped query appended; a path that already has a query gets it after
        /// an "&amp;".
        /// </summary>
        public string EncodedUrl
        {
            get
            {
                if (string.IsNullOrEmpty(QueryClause))
                {
                    return RestApiPath;
                }

                return string.Concat(RestApiPath, RestApiPath.Contains("?") ? "&" : "?", Uri.EscapeUriString(QueryClause));
            }
        }

        public string RequestMethod { get; private set; }
    }
}
