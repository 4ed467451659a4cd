// A stand-in for the sign-on (OAuth 2) service, for local runs and tests only: it is no part of
// the library. It serves just the endpoints that the library calls, keeps its state in memory, and
// issues random codes, client credentials and tokens that it remembers and checks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace SolviVan.OAuthClientLibrary.Stubs
{
    public class SignOnServer
    {
        private const string SignInPath = "/SSO/SignIn";
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// What a code or a refresh token was issued for. A refresh token has no redirect URI.
        /// </summary>
        private class Grant
        {
            public string Client;
            public string Scope;
            public string RedirectURI;
            public DateTime ExpiryUTC;
        }

        private class Instance
        {
            public string Client;
            public string Secret;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Uri _baseURI;
        private readonly ConcurrentDictionary<string, Grant> _codes = new ConcurrentDictionary<string, Grant>();
        private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new ConcurrentDictionary<string, Grant>();
        private readonly ConcurrentDictionary<string, Instance> _instances = new ConcurrentDictionary<string, Instance>();

        /// <summary>
        /// The base URI must end with a slash, e.g. "http://localhost:8765/".
        /// </summary>
        public SignOnServer(string baseURI)
        {
            _baseURI = new Uri(baseURI);
            _listener.Prefixes.Add(baseURI);
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var baseURI = string.Format("http://localhost:{0}/", port);

            new SignOnServer(baseURI).Start();
            Console.WriteLine("Sign-on service stand-in listening on {0}", baseURI);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stopped
                    return;
                }

                var ignored = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                NameValueCollection parameters;
                using (var reader = new StreamReader(request.InputStream))
                {
                    parameters = HttpUtility.ParseQueryString(request.HttpMethod == "POST" ? reader.ReadToEnd() : request.Url.Query);
                }

                var endpoint = request.HttpMethod + " " + request.Url.AbsolutePath;
                switch (endpoint)
                {
                    case "GET /SSO/OAuthService/WebStartAuthorisationAttempt":
                        StartAuthorisationAttempt(parameters, response);
                        break;
                    case "GET " + SignInPath:
                        SignIn(parameters, response);
                        break;
                    case "POST /SSO/OAuthService/WebGetClientCredential":
                        GetClientCredential(parameters, response);
                        break;
                    case "POST /SSO/OAuthService/WebGetAccessToken":
                        GetAccessToken(parameters, request.Headers["Authorization"], response);
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private void StartAuthorisationAttempt(NameValueCollection parameters, HttpListenerResponse response)
        {
            if (!HasParameters(parameters, response, "response_type", "client_id", "redirect_uri", "scope", "state"))
                return;

            if (parameters["response_type"] != "code")
            {
                WriteError(response, "unsupported_response_type", "Only response_type code is supported");
                return;
            }

            var signIn = new UriBuilder(new Uri(_baseURI, SignInPath))
            {
                Query = BuildQuery("client_id", parameters["client_id"], "redirect_uri", parameters["redirect_uri"], "scope", parameters["scope"], "state", parameters["state"])
            };
            Redirect(response, signIn.Uri.AbsoluteUri);
        }

        /// <summary>
        /// Stands in for the user signing in: the user always agrees, and goes back to the redirect
        /// URI with a one-time code.
        /// </summary>
        private void SignIn(NameValueCollection parameters, HttpListenerResponse response)
        {
            if (!HasParameters(parameters, response, "client_id", "redirect_uri", "scope", "state"))
                return;

            Instance instance;
            var client = ParseClientID(parameters["client_id"], out instance);

            var code = NewRandomValue();
            _codes[code] = new Grant { Client = client, Scope = parameters["scope"], RedirectURI = parameters["redirect_uri"], ExpiryUTC = DateTime.UtcNow + CodeLifetime };

            var redirectURI = parameters["redirect_uri"];
            Redirect(response, redirectURI + (redirectURI.Contains("?") ? "&" : "?") + BuildQuery("code", code, "state", parameters["state"], "cred", instance != null ? "false" : "true"));
        }

        /// <summary>
        /// The code stays live for the exchange that follows.
        /// </summary>
        private void GetClientCredential(NameValueCollection parameters, HttpListenerResponse response)
        {
            Grant grant;
            var code = parameters["code"];
            if (code == null || !_codes.TryGetValue(code, out grant) || grant.ExpiryUTC < DateTime.UtcNow)
            {
                WriteError(response, "invalid_grant", "Unknown or expired code");
                return;
            }

            var instanceID = NewRandomValue();
            var secret = NewRandomValue();
            _instances[instanceID] = new Instance { Client = grant.Client, Secret = secret };

            WriteJSON(response, 200, new Dictionary<string, object>
            {
                { "credential", Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)) },
                { "type", "secretkey" },
                { "format", parameters["format"] },
                { "instance_id", instanceID }
            });
        }

        private void GetAccessToken(NameValueCollection parameters, string authorization, HttpListenerResponse response)
        {
            var client = AuthenticateClient(authorization);
            if (client == null)
            {
                WriteError(response, "invalid_client", "Unknown client credential");
                return;
            }

            Grant grant;
            switch (parameters["grant_type"])
            {
                case "authorization_code":
                    grant = TakeGrant(_codes, parameters["code"], client, parameters["redirect_uri"]);
                    break;
                case "refresh_token":
                    grant = TakeGrant(_refreshTokens, parameters["refresh_token"], client, null);
                    break;
                default:
                    WriteError(response, "unsupported_grant_type", "Unsupported grant type: " + parameters["grant_type"]);
                    return;
            }

            if (grant == null)
            {
                WriteError(response, "invalid_grant", "Unknown, expired or used grant, or one issued to another client");
                return;
            }

            var refreshToken = NewRandomValue();
            _refreshTokens[refreshToken] = new Grant { Client = client, Scope = grant.Scope, ExpiryUTC = DateTime.UtcNow + RefreshTokenLifetime };

            WriteJSON(response, 200, new Dictionary<string, object>
            {
                { "access_token", NewRandomValue() },
                { "token_type", "bearer" },
                { "expires_in", (int)AccessTokenLifetime.TotalSeconds },
                { "refresh_token", refreshToken },
                { "refresh_token_expires_in", (int)RefreshTokenLifetime.TotalSeconds },
                { "scope", grant.Scope }
            });
        }

        /// <summary>
        /// Checks Basic authentication "client.instanceID:secret" against the credentials issued,
        /// and gives the client, or null.
        /// </summary>
        private string AuthenticateClient(string authorization)
        {
            const string BasicScheme = "Basic ";
            if (authorization == null || !authorization.StartsWith(BasicScheme, StringComparison.OrdinalIgnoreCase))
                return null;

            string userAndSecret;
            try
            {
                userAndSecret = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(BasicScheme.Length).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }

            var colon = userAndSecret.IndexOf(':');
            if (colon < 0)
                return null;

            Instance instance;
            var client = ParseClientID(userAndSecret.Substring(0, colon), out instance);
            return instance != null && instance.Secret == userAndSecret.Substring(colon + 1) ? client : null;
        }

        /// <summary>
        /// A client ID "client.instanceID" carries an instance ID of the form this server issues (32
        /// hexadecimal digits); the client is the part before it, whether or not the instance was
        /// issued here to that client (instance is null when not). Any other client ID is the
        /// client itself.
        /// </summary>
        private string ParseClientID(string clientID, out Instance instance)
        {
            instance = null;
            var dot = clientID.LastIndexOf('.');
            var instanceID = dot > 0 ? clientID.Substring(dot + 1) : string.Empty;
            if (instanceID.Length != 32 || !IsHexadecimal(instanceID))
                return clientID;

            var client = clientID.Substring(0, dot);
            if (!_instances.TryGetValue(instanceID, out instance) || instance.Client != client)
                instance = null;

            return client;
        }

        /// <summary>
        /// Uses up a live grant issued to the client for the redirect URI, or gives null.
        /// </summary>
        private static Grant TakeGrant(ConcurrentDictionary<string, Grant> grants, string key, string client, string redirectURI)
        {
            Grant grant;
            if (key == null || !grants.TryGetValue(key, out grant) || grant.Client != client || grant.RedirectURI != redirectURI || grant.ExpiryUTC < DateTime.UtcNow)
                return null;

            return grants.TryRemove(key, out grant) ? grant : null;
        }

        private static bool HasParameters(NameValueCollection parameters, HttpListenerResponse response, params string[] names)
        {
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(parameters[name]))
                {
                    WriteError(response, "invalid_request", "Missing parameter: " + name);
                    return false;
                }
            }

            return true;
        }

        private static string BuildQuery(params string[] namesAndValues)
        {
            var query = new StringBuilder();
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                query.AppendFormat("{0}{1}={2}", i == 0 ? string.Empty : "&", namesAndValues[i], HttpUtility.UrlEncode(namesAndValues[i + 1]));
            }

            return query.ToString();
        }

        private static string NewRandomValue()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static bool IsHexadecimal(string value)
        {
            foreach (var c in value)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }

            return true;
        }

        private static void Redirect(HttpListenerResponse response, string location)
        {
            response.StatusCode = 302;
            response.RedirectLocation = location;
        }

        private static void WriteError(HttpListenerResponse response, string error, string description)
        {
            WriteJSON(response, 400, new Dictionary<string, object> { { "error", error }, { "error_description", description } });
        }

        private static void WriteJSON(HttpListenerResponse response, int statusCode, Dictionary<string, object> body)
        {
            var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
