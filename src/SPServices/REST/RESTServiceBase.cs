using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using EPiServer.ConnectForSharePoint.Authentication;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace EPiServer.ConnectForSharePoint.SPServices.REST
{
    public abstract class RESTServiceBase
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        protected Configuration.SharePointSettings SPSettings { get { return Configuration.SharePointSettings.Current; } }
		private IEndpointContextService<Rest.SPRestClient> _endpointContextService;
		/// <summary>
		/// The digest is cached for this many seconds less than the server's digest timeout. For
		/// example, a timeout of 1800 gives a cache lifetime of 1500 seconds.
		/// </summary>
		private const int FormDigestTimeoutSecondsOffset = 300;
		/// <summary>
		/// Use EndpointContextService to modify the default implementation.
		/// </summary>
		public IEndpointContextService<Rest.SPRestClient> EndpointContextService
	    {
		    get
		    {
				// Resolved lazily on first use. A registered service is preferred, and the default
				// implementation is only created when none is found.
				if(_endpointContextService == null)
				{
					try
					{
						// Any exception from the lookup is swallowed so the default fallback below
						// still applies.
						ServiceLocator.Current.TryGetExistingInstance(out _endpointContextService);
					}
					catch
					{
						//ignore...
					}

					// Create a new default context implmentation
					if(_endpointContextService == null)
					{
						_endpointContextService = new EndpointContextService();
						// Buildup lets the service locator populate the default instance the same
						// way it would populate a registered one.
						ServiceLocator.Current.Buildup(_endpointContextService);
					}
				}

				return _endpointContextService;
		    }
		    set
		    {
				_endpointContextService = value;
		    }
	    }

        /// <summary>
        /// Sends without a digest header.
        /// </summary>
        public virtual string SendRequest(Rest.Requests.IRestRequest requestInfo, string requestBody, NameValueCollection headers)
        {
            return SendRequest(requestInfo, requestBody, headers, false);
        }

        /// <summary>
        /// Sends without headers; isPostRequest adds the form digest to a POST.
        /// </summary>
        public virtual string SendRequest(Rest.Requests.IRestRequest requestInfo, string body = null, bool isPostRequest = false)
        {
            return SendRequest(requestInfo, body, null, isPostRequest);
        }

        /// <summary>
        /// Sends without body, headers or digest, with the retries below.
        /// </summary>
        public virtual string SendRequestWithRetry(Rest.Requests.IRestRequest requestInfo)
        {
            return SendRequestWithRetry(requestInfo, null, null);
        }

        /// <summary>
        /// Makes the first call plus up to three retries, so there are at most four calls. Every
        /// exception type is retried, including 400 and 404 responses.
        /// </summary>
        public virtual string SendRequestWithRetry(Rest.Requests.IRestRequest requestInfo, string requestBody, NameValueCollection headers, bool addDigestIfPOST = false)
        {
            int maxRetries = 3;
            int retriesCount = 0;
            while (true)
            {
                try
                {
                    return SendRequest(requestInfo, requestBody, headers, addDigestIfPOST);
                }
                catch (Exception ex)
                {
                    retriesCount++;
                    // Only the failure after the third retry is rethrown. Earlier failures are
                    // logged as warnings and the request is sent again.
                    if (retriesCount > maxRetries)
                    {
                        _logger.Error($"SendRequestWithRetry failed after {maxRetries} attempts. Path={requestInfo.RestApiPath}", ex);
                        throw;
                    }
                    _logger.Warning("Will retry last request... Retry count = " + retriesCount);
                }
            }
        }

        /// <param name="addDigestIfPOST">Only applied for POST or GET request. For first attempt to post (e.g. List operations), put operations and Alert subscription ops, this option is OPTIONAL. 
        /// If this option is enabled, from second attempt to get list items e.g. first attempt to get List items & the token is expired, second attempt to get List items
        /// It is OPTIONAL to get digest value for POST request.</param>
        public virtual string SendRequest(Rest.Requests.IRestRequest requestInfo, string requestBody, NameValueCollection headers, bool addDigestIfPOST = false)
        {
            _logger.Debug("Send request, method: {0} - addDigetsIfPOST: {1}", requestInfo.RequestMethod, addDigestIfPOST);
            if (requestInfo.RequestMethod == "POST" ||
                requestInfo.RequestMethod == "GET")
            {
                // The digest is only added for POST or GET when the flag is set. A null header
                // collection is replaced with a new one, and a non-null one is changed in place;
                // the indexer replaces a digest a previous attempt left in it.
                if (addDigestIfPOST)
                {
                    headers = headers ?? new NameValueCollection();
                    headers["X-RequestDigest"] = GetDigestValue(false);
                }
            }

            var restResponseString = string.Empty;

            try
            {
                restResponseString = this.EndpointContextService.EndpointContext.SendRequest(requestInfo, requestBody, headers);
            }
            catch (WebException webException)
            {
                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    var errorResp = webException.Response as HttpWebResponse;
                    // The digest is refreshed only for a 401 on a POST sent with the flag. The
                    // request is resent once. An exception from that resend leaves this method
                    // without the logging below.
                    if (errorResp != null && errorResp.StatusCode == HttpStatusCode.Unauthorized &&
                        requestInfo.RequestMethod == "POST" &&
                        addDigestIfPOST != false)
                    {
                        _logger.Information("Server denied the request, try to get new Digest value and send again.");
                        // The indexer replaces the stale digest instead of appending a second
                        // value.
                        headers["X-RequestDigest"] = GetDigestValue(true);
                        restResponseString = this.EndpointContextService.EndpointContext.SendRequest(requestInfo, requestBody, headers);
                    }
                    else
                    {
                        // Log error for WebException and Throw
                        if (errorResp != null)
                        {
                            // 400 and 404 are rethrown unchanged like every other error; only the
                            // log entry differs.
                            if (errorResp.StatusCode == HttpStatusCode.BadRequest || errorResp.StatusCode == HttpStatusCode.NotFound)
                            {
                                // Just bubble-up the bad request/not found exceptions
                                _logger.Debug("Server returns bad request status code, return empty response.", webException);
                                throw;
                            }
                        }
                        _logger.Debug($"Cannot send {requestInfo.RequestMethod} request to SharePoint.", webException);
                        throw;
                    }
                }
                else
                {
                    _logger.Debug($"Cannot send {requestInfo.RequestMethod} request to SharePoint.", webException);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Log error for general Exception and Throw.
                _logger.Debug($"Cannot send {requestInfo.RequestMethod} request to SharePoint.", ex);
                throw;
            }

            return restResponseString;
        }

        public virtual Stream GetResponseStream(Rest.Requests.IRestRequest requestInfo, string requestBody, NameValueCollection headers)
        {
            return this.EndpointContextService.EndpointContext.GetResponseStream(requestInfo, requestBody, headers);
        }

        /// <summary>
        /// Appends the query parameters, escaped, to the request's query and sends it without body
        /// or headers.
        /// </summary>
        public virtual Stream GetResponseStream(Rest.Requests.IRestRequest requestInfo, NameValueCollection queryParameters)
        {
            var url = requestInfo.EncodedUrl;
            var query = string.Join("&", queryParameters.AllKeys.Select(key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(queryParameters[key])));
            var request = new Rest.Requests.RestJsonRequest(string.Concat(url, url.Contains("?") ? "&" : "?", query), requestInfo.RequestMethod);
            return GetResponseStream(request, null, null);
        }

        public virtual TResult Deserialize<TResult>(string responseString)
        {
            return this.EndpointContextService.EndpointContext.Deserialize<TResult>(responseString);
        }

        /// <summary>
        /// Returns the cached digest, or fetches and caches a new one when the cache is empty or
        /// ignoreCache is true. The result is null when the fetch yields nothing.
        /// </summary>
        protected string GetDigestValue(bool ignoreCache)
        {
            _logger.Debug("GetDigestValue, ignoreCache={0}", ignoreCache);

            var cachedDigestValue = CacheManager.Get(Helpers.SharePointHelper.FormDigestValueCacheKey) as string;
            if (ignoreCache || string.IsNullOrEmpty(cachedDigestValue))
            {
                var response = GetContextWebInformation();
                if (response != null)
                {
                    _logger.Debug("Update cache for FormDigestValue, value: {0}", response.FormDigestValue);

                    // Uses absolute expiry, so the digest is fetched again before the server's
                    // timeout however often it is read.
                    CacheManager.Insert(Helpers.SharePointHelper.FormDigestValueCacheKey, response.FormDigestValue,
                        new Framework.Cache.CacheEvictionPolicy(
                            TimeSpan.FromSeconds(response.FormDigestTimeoutSeconds - FormDigestTimeoutSecondsOffset),
                            Framework.Cache.CacheTimeoutType.Absolute));

                    // The value returned is the one read back from the cache, not the one taken
                    // from the response.
                    cachedDigestValue = CacheManager.Get(Helpers.SharePointHelper.FormDigestValueCacheKey) as string;
                }
            }

            _logger.Debug("Return DigestValue: {0}", cachedDigestValue);
            return cachedDigestValue;
        }

        protected string EncodeDataForRESTRequest(string inputData)
        {
            // Doubles single quotes for string literals in REST URLs, so O'Brien becomes O''Brien.
            // Null input throws.
            return inputData.Replace("'", "''");
        }

        protected string EncodeDataForCAMLQuery(string inputData)
        {
            // Replaces each single quote with its percent-encoded form, %27.
            return inputData.Replace("'", "%27");
        }

        private Rest.Models.ContextWebInformation GetContextWebInformation()
        {
            var restInfo = new Rest.Requests.RestJsonRequest("/_api/contextinfo", "POST", null);
            // The flag stays false here. Passing true would make SendRequest call GetDigestValue
            // again, which calls back into this method.
            var responseString = this.SendRequest(restInfo, null, null);

            if (string.IsNullOrEmpty(responseString))
            {
                return null;
            }

            var webInfoResponse = this.Deserialize<Rest.Models.ContextWebInformationRestResponse>(responseString);
            // Assumes d is present whenever the response deserializes.
            if (webInfoResponse != null && webInfoResponse.d.GetContextWebInformation != null)
            {
                var contextInfo = webInfoResponse.d.GetContextWebInformation;
                return new Rest.Models.ContextWebInformation
                {
                    FormDigestTimeoutSeconds = contextInfo.FormDigestTimeoutSeconds,
                    FormDigestValue = contextInfo.FormDigestValue,
                    LibraryVersion = contextInfo.LibraryVersion,
                    SiteFullUrl = contextInfo.SiteFullUrl,
                    WebFullUrl = contextInfo.WebFullUrl,
                    SupportedSchemaVersions = contextInfo.SupportedSchemaVersions.results
                };
            }

            return null;
        }

    }
}
