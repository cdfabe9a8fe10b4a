namespace EPiServer.ConnectForSharePoint.Rest.Requests
{
    /// <summary>
    /// Defines a SharePoint REST API request
    /// </summary>
    public interface IRestRequest
    {
        /// <summary>
        /// Gets the Query Clause
        /// </summary>
        string QueryClause { get; }

        /// <summary>
        /// Gets the API Path
        /// </summary>
        string RestApiPath { get; }

        /// <summary>
        /// Gets the Encoded Url
        /// </summary>
        string EncodedUrl { get;}

        /// <summary>
        /// Gets the HTTP Request Method
        /// </summary>
        string RequestMethod { get; }
    }
}
