// Stand-in for a SharePoint site, written from the add-on's calls: the server. It listens with
// System.Net.HttpListener on 127.0.0.1 and answers, from a site folder read afresh for each request,
// the REST API (/_api), the SocialDataService SOAP call GetTagTermsOnUrl, and the three sign-ins
// SharePointHelper uses - NTLM (on-premises), the SharePoint Online cookie obtained at /_signin by the
// SharePointOnlineCredentials stand-in, and app-only bearer tokens from /{realm}/tokens/OAuth/2.
// The sign-in is chosen by what each request carries: a bearer token, the sign-in cookie, or NTLM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    /// <summary>How a <see cref="SharePointServer"/> is set up.</summary>
    public sealed class SharePointServerOptions
    {
        /// <summary>The folder the site is read from (see the layout in the README).</summary>
        public string SiteFolder { get; set; }

        /// <summary>Port on 127.0.0.1; 0 picks a free one.</summary>
        public int Port { get; set; }

        /// <summary>The account NTLM and the /_signin cookie sign-in accept ("user", "DOMAIN\user" or "user@tenant.onmicrosoft.com").</summary>
        public string User { get; set; }

        public string Password { get; set; }

        /// <summary>App-only sign-in: the token endpoint accepts client_id "ClientId@Realm" with ClientSecret.</summary>
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Realm { get; set; }

        /// <summary>When set, one line per request ("METHOD url -> status").</summary>
        public TextWriter Log { get; set; }
    }

    /// <summary>A SharePoint site served from a folder; dispose to stop it.</summary>
    public sealed class SharePointServer : IDisposable
    {
        public const string SignInPath = "/_signin";
        public const string FedAuthCookie = "FedAuth";
        private const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";
        private static readonly TimeSpan CookieLifetime = TimeSpan.FromHours(12);

        private readonly SharePointServerOptions _options;
        private readonly NtlmAuthenticator _ntlm = new NtlmAuthenticator();
        private HttpListener _listener;
        private int _running;

        public SharePointServer(SharePointServerOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.SiteFolder))
                throw new ArgumentException("SiteFolder is required.", nameof(options));
        }

        public SharePointServer(string siteFolder, string user, string password, string clientId = null, string clientSecret = null, string realm = null, int port = 0)
            : this(new SharePointServerOptions
            {
                SiteFolder = siteFolder,
                User = user,
                Password = password,
                ClientId = clientId,
                ClientSecret = clientSecret,
                Realm = realm,
                Port = port
            })
        {
        }

        /// <summary>How long an app-only token lasts, in seconds; SharePoint's 3600 unless set.</summary>
        public int TokenLifetimeSeconds { get; set; } = 3600;

        /// <summary>How long a form digest lasts, in seconds, as contextinfo tells; SharePoint's 1800 unless set.</summary>
        public int FormDigestTimeoutSeconds { get; set; } = 1800;

        /// <summary>The port listened on, once started.</summary>
        public int Port { get; private set; }

        /// <summary>The site's URL, e.g. http://127.0.0.1:12345 (no trailing slash).</summary>
        public string SiteUrl => "http://127.0.0.1:" + Port;

        /// <summary>The app-only token URL, for the add-on's token URL setting; null without a realm.</summary>
        public string TokenUrl => string.IsNullOrEmpty(_options.Realm) ? null : SiteUrl + "/" + _options.Realm + "/tokens/OAuth/2";

        /// <summary>Starts listening; returns this server.</summary>
        public SharePointServer Start()
        {
            if (_listener != null)
                throw new InvalidOperationException("The server is already started.");
            if (!Directory.Exists(_options.SiteFolder))
                throw new DirectoryNotFoundException("Site folder not found: " + _options.SiteFolder);

            for (int attempt = 0; ; attempt++)
            {
                int port = _options.Port != 0 ? _options.Port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                // Requests are matched by their Host header, so a site URL naming localhost needs its own prefix.
                listener.Prefixes.Add("http://localhost:" + port + "/");
                try
                {
                    listener.Start();
                }
                catch (Exception) when (_options.Port == 0 && attempt < 10)
                {
                    listener.Close();
                    continue;
                }
                _listener = listener;
                Port = port;
                break;
            }

            _running = 1;
            var thread = new Thread(Listen) { IsBackground = true, Name = "SharePoint stand-in " + Port };
            thread.Start();
            return this;
        }

        public void Stop()
        {
            if (Interlocked.Exchange(ref _running, 0) == 0)
                return;
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Listen()
        {
            while (_running == 1)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    if (_running == 1)
                        continue;
                    return;
                }
                Task.Run(() => Serve(context));
            }
        }

        // ---- one request ----------------------------------------------------------------------

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 500;
            try
            {
                var body = ReadBody(request);
                var raw = request.RawUrl ?? "/";
                if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var pathStart = raw.IndexOf('/', raw.IndexOf("://", StringComparison.Ordinal) + 3);
                    raw = pathStart >= 0 ? raw.Substring(pathStart) : "/";
                }
                var question = raw.IndexOf('?');
                var path = Uri.UnescapeDataString(question >= 0 ? raw.Substring(0, question) : raw);
                var query = ParseQuery(question >= 0 ? raw.Substring(question + 1) : string.Empty);
                var host = request.Headers["Host"];
                var baseUrl = "http://" + (string.IsNullOrEmpty(host) ? "127.0.0.1:" + Port : host);

                status = Dispatch(request, response, path, query, body, baseUrl);
            }
            catch (HttpError error)
            {
                status = error.Status;
                WriteJson(response, error.Status, Json.Error(error.Code, error.Message));
            }
            catch (Exception ex)
            {
                status = 500;
                _options.Log?.WriteLine("  error: " + ex);
                try
                {
                    WriteJson(response, 500, Json.Error("-1, " + ex.GetType().FullName, ex.Message));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _options.Log?.WriteLine(request.HttpMethod + " " + request.RawUrl + " -> " + status);
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private int Dispatch(HttpListenerRequest request, HttpListenerResponse response, string path, List<KeyValuePair<string, string>> query, string body, string baseUrl)
        {
            // Any path ending in /_signin takes a form POST of username and password and returns a
            // FedAuth cookie at once. SharePoint Online has no such endpoint: it sets FedAuth only
            // after a security token from Microsoft's sign-in service is posted back to the site.
            if (path.EndsWith(SignInPath, StringComparison.OrdinalIgnoreCase))
                return SignIn(request, response, body);

            // The client credentials token endpoint is served here on the site's own host. For
            // SharePoint Online, app-only tokens come from the Azure access control service on its
            // own host, not from the site.
            var tokenPath = Regex.Match(path, @"^/([^/]+)/tokens/OAuth/2/?$", RegexOptions.IgnoreCase);
            if (tokenPath.Success)
                return IssueToken(request, response, tokenPath.Groups[1].Value, body);

            if (Authenticate(request, response) == null)
                return 401;

            var site = Site.Load(_options.SiteFolder, _options.User);

            // The site is served at the root: a path below another site's address is not found.
            const string socialData = "/_vti_bin/SocialDataService.asmx";
            if (path.EndsWith(socialData, StringComparison.OrdinalIgnoreCase) && path.Substring(0, path.Length - socialData.Length).Trim('/').Length == 0)
                return SocialData(request, response, site, body);

            var api = path.IndexOf("/_api/", StringComparison.OrdinalIgnoreCase);
            if (api < 0 || path.Substring(0, api).Trim('/').Length != 0)
                throw new HttpError(404, "-1, System.IO.FileNotFoundException", "The resource " + path + " was not found.");

            var reply = new RestApi(site, baseUrl, request.HttpMethod, query, body, FormDigestTimeoutSeconds).Handle(path.Substring(api + 6));
            if (reply.Bytes != null)
            {
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Bytes.Length;
                response.OutputStream.Write(reply.Bytes, 0, reply.Bytes.Length);
                return reply.Status;
            }
            WriteJson(response, reply.Status, reply.Json);
            return reply.Status;
        }

        // ---- sign-in --------------------------------------------------------------------------

        /// <summary>
        /// The user a request signs in as, or null after writing a 401: a bearer token when it sends
        /// one, else the sign-in cookie when it sends that, else NTLM.
        /// </summary>
        private string Authenticate(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;

            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var app = Verify(authorization.Substring(7).Trim(), AppKey(), "app");
                if (app != null)
                    return app;
                response.AddHeader("WWW-Authenticate", "Bearer realm=\"" + _options.Realm + "\",client_id=\"" + SharePointPrincipal + "\"");
                WriteJson(response, 401, Json.Error("-2147024891, System.UnauthorizedAccessException", "Invalid or expired access token."));
                return null;
            }

            var cookie = request.Cookies[FedAuthCookie];
            if (cookie != null)
            {
                var signedIn = Verify(cookie.Value, UserKey(), "user");
                if (signedIn != null)
                    return signedIn;
                WriteJson(response, 401, Json.Error("-2147024891, System.UnauthorizedAccessException", "The sign-in cookie is not valid for this site."));
                return null;
            }

            if (authorization.StartsWith("NTLM ", StringComparison.OrdinalIgnoreCase))
            {
                var outcome = _ntlm.Handle(request.RemoteEndPoint?.ToString() ?? string.Empty, authorization.Substring(5).Trim(), _options.User, _options.Password);
                if (outcome.Authenticated)
                    return outcome.User;
                if (outcome.Challenge != null)
                {
                    response.AddHeader("WWW-Authenticate", outcome.Challenge);
                    WriteText(response, 401, "text/html", "401 UNAUTHORIZED");
                    return null;
                }
                _options.Log?.WriteLine("  NTLM refused: " + outcome.Reason);
            }

            response.AddHeader("WWW-Authenticate", "NTLM");
            WriteText(response, 401, "text/html", "401 UNAUTHORIZED");
            return null;
        }

        /// <summary>POST /_signin with form fields username and password: sets the FedAuth cookie.</summary>
        private int SignIn(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            if (request.HttpMethod != "POST")
                throw new HttpError(405, "-1, System.NotSupportedException", "Sign in with POST.");
            var form = ParseQuery(body);
            var username = form.FirstOrDefault(p => p.Key == "username").Value;
            var password = form.FirstOrDefault(p => p.Key == "password").Value;
            bool userMatches = !string.IsNullOrEmpty(_options.User) && username != null &&
                               (string.Equals(username, _options.User, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(username, Site.UserTitle(_options.User), StringComparison.OrdinalIgnoreCase));
            if (!userMatches || !string.Equals(password, _options.Password ?? string.Empty, StringComparison.Ordinal))
            {
                WriteJson(response, 401, Json.Error("-2147024891, System.UnauthorizedAccessException", "The user name or password is not correct."));
                return 401;
            }

            var value = Sign("user|" + _options.User + "|" + Expiry(CookieLifetime), UserKey());
            response.AddHeader("Set-Cookie", FedAuthCookie + "=" + value + "; path=/; HttpOnly");
            WriteText(response, 200, "text/html", "Signed in.");
            return 200;
        }

        /// <summary>POST /{realm}/tokens/OAuth/2, the app-only client credentials grant.</summary>
        private int IssueToken(HttpListenerRequest request, HttpListenerResponse response, string realm, string body)
        {
            if (request.HttpMethod != "POST")
                throw new HttpError(405, "-1, System.NotSupportedException", "Request a token with POST.");
            var form = ParseQuery(body);
            string Field(string name) => form.FirstOrDefault(p => p.Key == name).Value;

            if (string.IsNullOrEmpty(_options.Realm) || !string.Equals(realm, _options.Realm, StringComparison.OrdinalIgnoreCase))
                return TokenError(response, 400, "invalid_request", "AADSTS90002: Tenant '" + realm + "' not found.");
            if (Field("grant_type") != "client_credentials")
                return TokenError(response, 400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            if (string.IsNullOrEmpty(_options.ClientId) ||
                !string.Equals(Field("client_id"), _options.ClientId + "@" + _options.Realm, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Field("client_secret"), _options.ClientSecret ?? string.Empty, StringComparison.Ordinal))
                return TokenError(response, 401, "invalid_client", "AADSTS70002: Error validating credentials. Invalid client secret or client id.");
            var resource = Field("resource") ?? string.Empty;
            if (!resource.StartsWith(SharePointPrincipal + "/", StringComparison.OrdinalIgnoreCase) ||
                !resource.EndsWith("@" + _options.Realm, StringComparison.OrdinalIgnoreCase))
                return TokenError(response, 400, "invalid_resource", "AADSTS50001: The resource principal '" + resource + "' was not found.");

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expires = now + TokenLifetimeSeconds;
            // The access_token is two base64url parts joined by a dot: the payload
            // "app|clientId|expiry" and its HMAC. It is not the three-part JWT signed by Azure
            // access control that SharePoint accepts, so a client that decodes the token as a JWT
            // fails here.
            WriteJson(response, 200, new JObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = TokenLifetimeSeconds.ToString(),
                ["not_before"] = now.ToString(),
                ["expires_on"] = expires.ToString(),
                ["resource"] = resource,
                ["access_token"] = Sign("app|" + _options.ClientId + "|" + expires, AppKey())
            });
            return 200;
        }

        private static int TokenError(HttpListenerResponse response, int status, string error, string description)
        {
            WriteJson(response, status, new JObject { ["error"] = error, ["error_description"] = description });
            return status;
        }

        // Tokens and cookies are signed with a key made from the configured credentials, so they hold
        // for any server set up with the same credentials and for no other.
        private byte[] AppKey()
        {
            return string.IsNullOrEmpty(_options.ClientId) ? null : KeyOf("app", _options.ClientId, _options.ClientSecret, _options.Realm);
        }

        private byte[] UserKey()
        {
            return string.IsNullOrEmpty(_options.User) ? null : KeyOf("user", _options.User, _options.Password);
        }

        private static byte[] KeyOf(params string[] parts)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts.Select(p => p ?? string.Empty))));
        }

        private static long Expiry(TimeSpan lifetime)
        {
            return DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
        }

        private static string Sign(string payload, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
                return Base64Url(Encoding.UTF8.GetBytes(payload)) + "." + Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>The name a signed "kind|name|expiry" value carries, or null when it is forged or expired.</summary>
        private static string Verify(string value, byte[] key, string kind)
        {
            if (key == null || string.IsNullOrEmpty(value))
                return null;
            var parts = value.Split('.');
            if (parts.Length != 2)
                return null;
            try
            {
                var payload = Encoding.UTF8.GetString(FromBase64Url(parts[0]));
                using (var hmac = new HMACSHA256(key))
                {
                    if (Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))) != parts[1])
                        return null;
                }
                var fields = payload.Split('|');
                if (fields.Length != 3 || fields[0] != kind || !long.TryParse(fields[2], out var expires) ||
                    expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return null;
                return fields[1];
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        // ---- SOAP: SocialDataService ----------------------------------------------------------

        /// <summary>
        /// GetTagTermsOnUrl(url, maximumItemsToReturn): the tags _site.json gives the URL's path, as
        /// SocialTermDetail entries (Term with Id and Name, Count), in the request's namespaces.
        /// </summary>
        private static int SocialData(HttpListenerRequest request, HttpListenerResponse response, Site site, string body)
        {
            XElement envelope;
            try
            {
                envelope = XDocument.Parse(body).Root;
            }
            catch (Exception ex)
            {
                throw new HttpError(400, "-1, System.Xml.XmlException", "Invalid SOAP request: " + ex.Message);
            }
            var soap = envelope.Name.Namespace;
            var operation = envelope.Elements(soap + "Body").Elements().FirstOrDefault();
            // Only GetTagTermsOnUrl is served. Any other operation, and XML that fails to parse,
            // gets a 400 with a JSON error body. An ASMX service such as SharePoint's answers with
            // a SOAP fault in XML and status 500.
            if (operation == null || operation.Name.LocalName != "GetTagTermsOnUrl")
                throw new HttpError(400, "-1, System.NotSupportedException", "Only GetTagTermsOnUrl is served.");

            var service = operation.Name.Namespace;
            var url = operation.Elements().FirstOrDefault(e => e.Name.LocalName == "url")?.Value ?? string.Empty;
            var maximum = operation.Elements().FirstOrDefault(e => e.Name.LocalName == "maximumItemsToReturn");
            int? limit = maximum != null && int.TryParse(maximum.Value, out var m) ? m : (int?)null;

            var path = Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? Uri.UnescapeDataString(absolute.AbsolutePath) : url;
            site.Tags.TryGetValue(Site.NormalizeUrl(path), out var tags);
            var terms = (tags ?? new List<string>())
                .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                .Select(g => new XElement(service + "SocialTermDetail",
                    new XElement(service + "Term",
                        new XElement(service + "Id", Site.MakeGuid("term", g.Key)),
                        new XElement(service + "Name", g.Key)),
                    new XElement(service + "Count", g.Count())));
            if (limit.HasValue)
                terms = terms.Take(limit.Value);

            var reply = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                    new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                    new XElement(soap + "Body",
                        new XElement(service + "GetTagTermsOnUrlResponse",
                            new XElement(service + "GetTagTermsOnUrlResult", terms)))));
            WriteText(response, 200, "text/xml; charset=utf-8", Declared(reply));
            return 200;
        }

        private static string Declared(XDocument document)
        {
            return document.Declaration + document.ToString(SaveOptions.DisableFormatting);
        }

        // ---- plumbing -------------------------------------------------------------------------

        private static string ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
                return string.Empty;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Splits "a=1&amp;b=2" (a query or a form body), decoding names and values.</summary>
        internal static List<KeyValuePair<string, string>> ParseQuery(string text)
        {
            var result = new List<KeyValuePair<string, string>>();
            foreach (var part in (text ?? string.Empty).Split('&'))
            {
                if (part.Length == 0)
                    continue;
                var equals = part.IndexOf('=');
                var name = equals >= 0 ? part.Substring(0, equals) : part;
                var value = equals >= 0 ? part.Substring(equals + 1) : string.Empty;
                result.Add(new KeyValuePair<string, string>(Decode(name), Decode(value)));
            }
            return result;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static void WriteJson(HttpListenerResponse response, int status, JObject json)
        {
            // Every JSON reply, errors included, is labelled odata=verbose whatever the request's
            // Accept header asks for. SharePoint's REST API follows Accept and can answer with
            // nometadata or minimalmetadata JSON.
            WriteText(response, status, "application/json;odata=verbose;charset=utf-8", json.ToString(Formatting.None));
        }

        private static void WriteText(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
