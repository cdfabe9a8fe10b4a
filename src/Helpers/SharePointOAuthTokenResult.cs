/*
 * Maps the JSON of an OAuth token response onto properties through JsonProperty names. Every
 * value, including expires_in and expires_on, stays a string and is not converted.
 */
using Newtonsoft.Json;

namespace EPiServer.ConnectForSharePoint.Helpers
{
    public class SharePointOAuthTokenResult
    {
        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("not_before")]
        public string NotBefore { get; set; }

        [JsonProperty("expires_on")]
        public string ExpiresOn { get; set; }

        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
