// Stands in for Google's servers, which can't be reached here: an HTTPS proxy on loopback that
// answers, itself, for accounts.google.com (sign-in page), oauth2.googleapis.com (token and
// revoke), www.googleapis.com (userinfo) and people.googleapis.com (People API), from the data in
// stubs/google.json. Usage: GoogleServer DATA.json STATE_DIR. It writes STATE_DIR/ca.pem (the CA
// to trust), keeps its codes and tokens in STATE_DIR/state.json and, once it listens, writes its
// port to STATE_DIR/port.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace GoogleServer
{
    /// <summary>A code, refresh token or access token that the server issued.</summary>
    public class Grant
    {
        public int Account { get; set; }
        public string Scope { get; set; }
        public string RedirectUri { get; set; }
        public string Challenge { get; set; }
        public string ChallengeMethod { get; set; }
        public long Expires { get; set; }
        public string RefreshToken { get; set; }
    }

    public class State
    {
        public Dictionary<string, Grant> Codes { get; set; } = new Dictionary<string, Grant>();
        public Dictionary<string, Grant> RefreshTokens { get; set; } = new Dictionary<string, Grant>();
        public Dictionary<string, Grant> AccessTokens { get; set; } = new Dictionary<string, Grant>();
    }

    public static class Program
    {
        static readonly string[] Hosts = { "accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com", "people.googleapis.com" };
        const string ContactsScope = "https://www.googleapis.com/auth/contacts.readonly";
        const string OtherContactsScope = "https://www.googleapis.com/auth/contacts.other.readonly";
        const string EmailScope = "https://www.googleapis.com/auth/userinfo.email";

        static JsonObject _data;
        static JsonArray _accounts;
        static State _state;
        static string _statePath;
        static X509Certificate2 _certificate;

        public static void Main(string[] args)
        {
            _data = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
            _accounts = _data["accounts"].AsArray();
            Directory.CreateDirectory(args[1]);
            _statePath = Path.Combine(args[1], "state.json");
            _state = File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) : new State();
            _certificate = MakeCertificate(Path.Combine(args[1], "ca.pem"));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string portFile = Path.Combine(args[1], "port");
            File.WriteAllText(portFile + ".new", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            File.Move(portFile + ".new", portFile, true);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>Makes a new CA, writes it as PEM, and returns a certificate for Hosts signed by it.</summary>
        static X509Certificate2 MakeCertificate(string caPath)
        {
            var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            var notAfter = DateTimeOffset.UtcNow.AddYears(1);
            var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var caRequest = new CertificateRequest("CN=Google stand-in CA", caKey, HashAlgorithmName.SHA256);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
            var ca = caRequest.CreateSelfSigned(notBefore, notAfter);
            File.WriteAllText(caPath, ca.ExportCertificatePem());

            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in Hosts)
                names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            var leaf = request.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(16)).CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(leaf.Export(X509ContentType.Pkcs12), null);
        }

        static async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    string[] connect = (ReadLine(stream) ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                    string host = connect.Length == 3 && connect[0] == "CONNECT" ? connect[1].Split(':')[0] : null;
                    if (!Hosts.Contains(host))
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                        return;
                    }
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    using (var tls = new SslStream(stream))
                    {
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = _certificate,
                            ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 }
                        });
                        while (ServeRequest(host, tls)) { }
                    }
                }
                catch (IOException) { }
                catch (AuthenticationException) { }
            }
        }

        /// <summary>Reads one request from the tunnel and answers it; false when the client closed it.</summary>
        static bool ServeRequest(string host, Stream stream)
        {
            string[] requestLine = (ReadLine(stream) ?? "").Split(' ');
            if (requestLine.Length != 3)
                return false;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            // Only a Content-Length body is read here. A chunked request body, which real servers
            // accept, stays in the stream and is then misread as the next request.
            var body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            stream.ReadExactly(body);

            string[] target = requestLine[1].Split('?', 2);
            var query = HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : "");
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            headers.TryGetValue("Authorization", out string authorization);
            Response response;
            lock (_state)
            {
                response = Route(requestLine[0] + " " + host + target[0], query, form, authorization);
            }
            byte[] content = Encoding.UTF8.GetBytes(response.Body?.ToJsonString() ?? "");
            var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
            if (response.Location != null)
                head.Append("Location: " + response.Location + "\r\n");
            head.Append($"Content-Type: application/json; charset=UTF-8\r\nContent-Length: {content.Length}\r\n\r\n");
            stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
            stream.Write(content);
            stream.Flush();
            return true;
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    return line.Length > 0 ? line.ToString() : null;
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        public class Response
        {
            public int Status;
            public JsonNode Body;
            public string Location;

            public Response(int status, JsonNode body, string location = null)
            {
                Status = status;
                Body = body;
                Location = location;
            }
        }

        static Response Route(string request, NameValueCollection query,
            NameValueCollection form, string authorization)
        {
            switch (request)
            {
                case "GET accounts.google.com/o/oauth2/v2/auth":
                    return Authorize(query);
                case "POST oauth2.googleapis.com/token":
                    return Token(form);
                case "POST oauth2.googleapis.com/revoke":
                    return Revoke(query["token"] ?? form["token"]);
                case "GET www.googleapis.com/oauth2/v2/userinfo":
                    // The id is 100000 plus the account's index in the data file, not an id Google
                    // issued, so it changes if the accounts are reordered.
                    return Authorized(authorization, EmailScope, 401, (grant, account) => new Response(200, new JsonObject
                    {
                        ["id"] = (100000 + grant.Account).ToString(),
                        ["email"] = (string)account["email"],
                        ["verified_email"] = true
                    }));
                case "GET people.googleapis.com/v1/people/me/connections":
                    return Authorized(authorization, ContactsScope, 403, (grant, account) => List(account, "connections", query["pageToken"], FieldsOf(query["personFields"])));
                case "GET people.googleapis.com/v1/contactGroups":
                    return Authorized(authorization, ContactsScope, 403, (grant, account) => List(account, "contactGroups", query["pageToken"], null));
                case "GET people.googleapis.com/v1/otherContacts":
                    return Authorized(authorization, OtherContactsScope, 403, (grant, account) => List(account, "otherContacts", query["pageToken"], FieldsOf(query["readMask"])));
                default:
                    return ApiError(404, "NOT_FOUND", "Not found: " + request);
            }
        }

        static string[] FieldsOf(string mask)
        {
            return string.IsNullOrEmpty(mask) ? new string[0] : mask.Split(',').Select(f => f.Trim()).ToArray();
        }

        /// <summary>The sign-in page: the user agrees at once, as the account that login_hint names.</summary>
        static Response Authorize(NameValueCollection query)
        {
            // An unknown client gets a JSON 400 here, whereas Google shows an error page in the
            // browser instead.
            if (query["client_id"] != (string)_data["clientId"])
                return new Response(400, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "The OAuth client was not found." });
            // An unknown or missing login_hint signs in as the first account, where Google's page
            // would let the user pick one.
            int account = Math.Max(0, _accounts.Select(a => (string)a["email"]).ToList().IndexOf(query["login_hint"]));
            string code = NewToken("4/");
            // Every requested scope is granted exactly as asked, so the partial grant that
            // Google's consent page allows never arises here. Nor is redirect_uri checked against
            // addresses registered for the client, as Google does.
            _state.Codes[code] = new Grant
            {
                Account = account,
                Scope = query["scope"] ?? "",
                RedirectUri = query["redirect_uri"],
                Challenge = query["code_challenge"],
                ChallengeMethod = query["code_challenge_method"]
            };
            SaveState();
            string location = query["redirect_uri"] + "?code=" + code + "&scope=" + Uri.EscapeDataString(query["scope"] ?? "");
            if (query["state"] != null)
                location += "&state=" + Uri.EscapeDataString(query["state"]);
            return new Response(302, null, location);
        }

        static Response Token(NameValueCollection form)
        {
            if (form["client_id"] != (string)_data["clientId"] || form["client_secret"] != (string)_data["clientSecret"])
                return OAuthError(401, "invalid_client", "The OAuth client was not found.");
            Grant grant;
            var token = new JsonObject();
            switch (form["grant_type"])
            {
                case "authorization_code":
                    // Codes here never expire, unlike Google's short-lived ones; only a token
                    // request removes them.
                    if (!_state.Codes.Remove(form["code"] ?? "", out grant) || grant.RedirectUri != form["redirect_uri"]
                        || !Verifies(grant, form["code_verifier"]))
                    {
                        SaveState();
                        return OAuthError(400, "invalid_grant", "Malformed auth code.");
                    }
                    string refreshToken = NewToken("1//");
                    grant = new Grant { Account = grant.Account, Scope = grant.Scope, RefreshToken = refreshToken };
                    _state.RefreshTokens[refreshToken] = grant;
                    token["refresh_token"] = refreshToken;
                    break;
                case "refresh_token":
                    if (!_state.RefreshTokens.TryGetValue(form["refresh_token"] ?? "", out grant))
                        return OAuthError(400, "invalid_grant", "Token has been expired or revoked.");
                    break;
                default:
                    return OAuthError(400, "unsupported_grant_type", "Invalid grant_type: " + form["grant_type"]);
            }
            long lifetime = (long)_accounts[grant.Account]["tokenLifetime"];
            string accessToken = NewToken("ya29.");
            _state.AccessTokens[accessToken] = new Grant
            {
                Account = grant.Account,
                Scope = grant.Scope,
                Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lifetime,
                RefreshToken = grant.RefreshToken
            };
            SaveState();
            token["access_token"] = accessToken;
            token["expires_in"] = lifetime;
            token["scope"] = grant.Scope;
            token["token_type"] = "Bearer";
            return new Response(200, token);
        }

        /// <summary>PKCE: the verifier must hash to the challenge given on the sign-in page.</summary>
        static bool Verifies(Grant grant, string verifier)
        {
            if (grant.Challenge == null)
                return true;
            if (verifier == null)
                return false;
            if (grant.ChallengeMethod != "S256")
                return verifier == grant.Challenge;
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            return hash.TrimEnd('=').Replace('+', '-').Replace('/', '_') == grant.Challenge;
        }

        /// <summary>Forgets a token; for a refresh token, also the access tokens made from it.</summary>
        static Response Revoke(string token)
        {
            // Revoking an access token removes only that token, whereas Google also revokes the
            // refresh token it came from.
            if (token != null && _state.RefreshTokens.Remove(token))
            {
                foreach (var made in _state.AccessTokens.Where(a => a.Value.RefreshToken == token).ToList())
                    _state.AccessTokens.Remove(made.Key);
            }
            else if (token == null || !_state.AccessTokens.Remove(token))
            {
                return OAuthError(400, "invalid_token", "Token expired or revoked");
            }
            SaveState();
            return new Response(200, new JsonObject());
        }

        /// <summary>Answers for a known, unexpired bearer token with the scope; else refusal (401 or 403).</summary>
        static Response Authorized(string authorization, string scope, int refusal, Func<Grant, JsonObject, Response> answer)
        {
            string bearer = authorization?.StartsWith("Bearer ") == true ? authorization.Substring(7) : "";
            if (!_state.AccessTokens.TryGetValue(bearer, out Grant grant) || grant.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return ApiError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
            // Only the exact scope string is accepted, whereas Google also lets the broader
            // contacts scope read what contacts.readonly allows.
            if (!grant.Scope.Split(' ').Contains(scope))
                return ApiError(refusal, refusal == 401 ? "UNAUTHENTICATED" : "PERMISSION_DENIED", "Request had insufficient authentication scopes.");
            return answer(grant, _accounts[grant.Account].AsObject());
        }

        /// <summary>One page of the account's list; people are cut down to the fields asked for.</summary>
        static Response List(JsonObject account, string list, string pageToken, string[] fields)
        {
            if (fields != null && fields.Length == 0)
                return ApiError(400, "INVALID_ARGUMENT", "Request must specify personFields or readMask.");
            int start = 0;
            if (!string.IsNullOrEmpty(pageToken) && !int.TryParse(pageToken, out start))
                return ApiError(400, "INVALID_ARGUMENT", "Invalid pageToken.");
            var items = account[list]?.AsArray() ?? new JsonArray();
            // The page size comes from the data file, and a pageSize in the query is ignored,
            // unlike the People API. Page tokens are plain offsets, not Google's opaque strings.
            int pageSize = (int)_data["pageSize"];
            var page = new JsonArray();
            foreach (var item in items.Skip(start).Take(pageSize))
            {
                var copy = item.DeepClone().AsObject();
                if (fields != null)
                {
                    foreach (var field in copy.Select(f => f.Key).ToList())
                    {
                        // Fields are matched by top-level name only. A mask naming something that
                        // is not a field of the resource is silently ignored here, where Google
                        // answers 400.
                        if (field != "resourceName" && field != "etag" && !fields.Contains(field))
                            copy.Remove(field);
                    }
                }
                page.Add(copy);
            }
            var body = new JsonObject { [list] = page, ["totalItems"] = items.Count };
            if (start + pageSize < items.Count)
                body["nextPageToken"] = (start + pageSize).ToString();
            return new Response(200, body);
        }

        static Response OAuthError(int status, string error, string description)
        {
            return new Response(status, new JsonObject { ["error"] = error, ["error_description"] = description });
        }

        static Response ApiError(int status, string code, string message)
        {
            return new Response(status, new JsonObject
            {
                ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = code }
            });
        }

        static string NewToken(string prefix)
        {
            return prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        static void SaveState()
        {
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
        }
    }
}
