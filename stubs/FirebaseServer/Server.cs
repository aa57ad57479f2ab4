// Stand-in for the game's server: one HTTP server on 127.0.0.1 serving the Realtime Database REST API
// and its event stream, the sign-in token exchange, and the cloud functions; Twitch's sign-in beside them
// under /twitch (Twitch.cs).
//
// Settings (environment variables, read at start):
//   FIREBASE_STANDIN_SEED        a JSON file written over the database at start (see Seed)
//   FIREBASE_STANDIN_TOKEN_FILE  the file that keeps the refresh tokens across starts
//                                (default firebase-standin-refresh-tokens.txt beside the program)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    public static class StandInServer
    {
        /// <summary>Starts the server on 127.0.0.1:port (0 picks a free port; see <see cref="Server.Port"/>).</summary>
        public static Server Start(int port) => Start(port, TimeSpan.FromSeconds(15));

        /// <summary>As <see cref="Start(int)"/>, with the interval between keep-alive events on open streams.</summary>
        public static Server Start(int port, TimeSpan keepAliveInterval) => new Server(port, keepAliveInterval);
    }

    public sealed class Server : IDisposable
    {
        private const string SignInPath = "/identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken";
        private const string TokenPath = "/securetoken.googleapis.com/v1/token";

        private readonly HttpListener listener;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly Task acceptLoop;

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        public TimeSpan KeepAliveInterval { get; set; }

        /// <summary>The database tree; a test plays a phone by writing where the game reads.</summary>
        public DatabaseTree Database { get; } = new DatabaseTree();
        public Tokens Tokens { get; }
        public Functions Functions { get; }
        public Twitch Twitch { get; } = new Twitch();

        internal Server(int port, TimeSpan keepAliveInterval)
        {
            KeepAliveInterval = keepAliveInterval;
            Tokens = new Tokens("partygame-local", Setting("FIREBASE_STANDIN_TOKEN_FILE", Path.Combine(AppContext.BaseDirectory, "firebase-standin-refresh-tokens.txt")));
            Functions = new Functions(Database, Tokens, Twitch);
            Seed();

            // HttpListener cannot be given port 0: a free port is found first (and retried if taken meanwhile).
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port != 0 ? port : FreePort();
                var candidate = new HttpListener();
                candidate.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
                try
                {
                    candidate.Start();
                    listener = candidate;
                    Port = chosen;
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 10)
                {
                    candidate.Close();
                }
            }
            acceptLoop = Task.Run(AcceptLoop);
        }

        // ---------------- the tree, for tests and the host ----------------

        public JToken Get(string path) => Database.Get(path);
        public void Put(string path, JToken value) => Database.Put(path, value);
        public void Patch(string path, JObject updates) => Database.Patch(path, updates);
        public void Delete(string path) => Database.Delete(path);

        /// <summary>
        /// What the backend holds before anyone writes: the version node the game's boot reads, with no
        /// update required and the server up; then the seed file FIREBASE_STANDIN_SEED names, if any, written
        /// over it as a multi-path update (its keys may be paths, e.g. "versions/default/requireUpgrade").
        /// </summary>
        private void Seed()
        {
            Database.Put("versions", new JObject
            {
                ["serverDown"] = false,
                ["aiTTSEnabled"] = true,
                ["default"] = new JObject { ["requireUpgrade"] = -1, ["suggestUpgrade"] = -1 },
            });
            string seed = Setting("FIREBASE_STANDIN_SEED", null);
            if (seed != null) Database.Patch("", (JObject)ParseJson(File.ReadAllText(seed)));
        }

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        public void Dispose()
        {
            if (stopping.IsCancellationRequested) return;
            stopping.Cancel();
            try { listener.Stop(); } catch (ObjectDisposedException) { }
            try { listener.Close(); } catch (ObjectDisposedException) { }
            try { acceptLoop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                string method = request.HttpMethod.ToUpperInvariant();
                string overrideMethod = request.Headers["X-HTTP-Method-Override"] ?? request.QueryString["x-http-method-override"];
                if (method == "POST" && !string.IsNullOrEmpty(overrideMethod)) method = overrideMethod.ToUpperInvariant();

                if (path.EndsWith(".json", StringComparison.Ordinal))
                {
                    if (method == "GET" && (request.AcceptTypes ?? new string[0]).Any(a => a.StartsWith("text/event-stream", StringComparison.OrdinalIgnoreCase)))
                    {
                        await Stream(context, DatabasePath(path)).ConfigureAwait(false);
                        return;
                    }
                    Write(context, HandleDatabase(method, DatabasePath(path), request, ReadBody(request)));
                    return;
                }

                if (path == SignInPath && method == "POST")
                {
                    Write(context, SignIn(ReadBody(request)));
                    return;
                }
                if (path == TokenPath && method == "POST")
                {
                    Write(context, Refresh(ReadBody(request)));
                    return;
                }
                if (path.StartsWith("/twitch/", StringComparison.Ordinal) && method == "POST")
                {
                    var form = ParseForm(ReadBody(request));
                    Write(context, path == "/twitch/oauth2/device" ? Twitch.DeviceCode(form)
                        : path == "/twitch/oauth2/token" ? Twitch.Token(form)
                        : path == "/twitch/activate" ? Twitch.Activate(form)
                        : Answer.Json(new JObject { ["status"] = 404, ["message"] = "Not Found" }, 404));
                    return;
                }
                if (path.StartsWith("/hallOfHeroes/", StringComparison.Ordinal) && method == "GET"
                    && long.TryParse(Path.GetFileNameWithoutExtension(path), out long stone)
                    && Functions.HallOfHeroesImage(stone) is byte[] png)
                {
                    Write(context, Answer.Bytes(png, "image/png"));
                    return;
                }

                string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 3 && method == "POST")
                {
                    Write(context, CallFunction(Uri.UnescapeDataString(segments[2]), request, ReadBody(request)));
                    return;
                }
                if (segments.Length == 3)
                {
                    Write(context, new CallableError("INVALID_ARGUMENT", "Callable functions take POST.").ToAnswer());
                    return;
                }
                Write(context, Answer.Json(new JObject { ["error"] = new JObject { ["code"] = 404, ["message"] = "Not Found", ["status"] = "NOT_FOUND" } }, 404));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                try { Write(context, Answer.Json(new JObject { ["error"] = ex.Message }, 500)); } catch (Exception) { }
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody) return string.Empty;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>JSON as the database keeps it: strings stay as written (no date parsing).</summary>
        internal static JToken ParseJson(string json) =>
            JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        private static void Write(HttpListenerContext context, Answer answer)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = answer.Status;
            response.ContentType = answer.ContentType;
            response.ContentLength64 = answer.Body.Length;
            try
            {
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away first.
                try { response.Abort(); } catch (Exception) { }
            }
        }

        private static string DatabasePath(string urlPath)
        {
            string trimmed = urlPath.Substring(0, urlPath.Length - ".json".Length);
            return string.Join("/", trimmed.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
        }

        // ---------------- database ----------------

        private static Answer DatabaseError(int status, string message) => Answer.Json(new JObject { ["error"] = message }, status);

        /// <summary>
        /// No security rules are applied here. A request without auth reads and writes anything,
        /// and an auth value is refused only when it is not a known ID token. The Firebase Realtime
        /// Database checks every REST request against the project's rules.
        /// </summary>
        private Answer HandleDatabase(string method, string path, HttpListenerRequest request, string body)
        {
            string auth = request.QueryString["auth"];
            if (!string.IsNullOrEmpty(auth) && Tokens.UidOfIdToken(auth) == null)
                return DatabaseError(401, "Unauthorized request.");

            bool silent = request.QueryString["print"] == "silent";
            JToken value = null;
            if (method == "PUT" || method == "PATCH" || (method == "POST"))
            {
                try
                {
                    value = ParseJson(string.IsNullOrWhiteSpace(body) ? "null" : body);
                }
                catch (JsonException)
                {
                    return DatabaseError(400, "Invalid data; couldn't parse JSON object, array, or value.");
                }
            }

            JToken result;
            switch (method)
            {
                case "GET":
                    result = Database.Get(path);
                    if (request.QueryString["shallow"] == "true" && result is JObject o)
                        result = new JObject(o.Properties().Select(p => new JProperty(p.Name, true)));
                    else if (request.QueryString["shallow"] == "true" && result is JArray a)
                        result = new JObject(a.Select((item, i) => (item, i)).Where(x => x.item.Type != JTokenType.Null).Select(x => new JProperty(x.i.ToString(), true)));
                    return Answer.Json(result);
                case "PUT":
                    result = Database.Put(path, value);
                    break;
                case "PATCH":
                    if (!(value is JObject updates)) return DatabaseError(400, "Invalid data; couldn't parse JSON object.");
                    result = Database.Patch(path, updates);
                    break;
                case "POST":
                    result = new JObject { ["name"] = Database.Push(path, value) };
                    break;
                case "DELETE":
                    Database.Delete(path);
                    result = null;
                    break;
                default:
                    return DatabaseError(405, "Invalid method.");
            }
            return silent ? new Answer { Status = 204 } : Answer.Json(result);
        }

        /// <summary>
        /// The event stream on a path: a put of the whole subtree at "/" first, then a put or patch per
        /// change, keep-alive events between, until the client goes or the server stops.
        /// </summary>
        private async Task Stream(HttpListenerContext context, string path)
        {
            // Every stream stays open until the client or the server goes. Unlike the Realtime
            // Database, this stub never sends the cancel or auth_revoked events that end a real
            // stream when rules deny a read or a token expires.
            string auth = context.Request.QueryString["auth"];
            if (!string.IsNullOrEmpty(auth) && Tokens.UidOfIdToken(auth) == null)
            {
                Write(context, DatabaseError(401, "Unauthorized request."));
                return;
            }

            HttpListenerResponse response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream; charset=utf-8";
            response.SendChunked = true;
            response.Headers["Cache-Control"] = "no-cache";

            var events = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
            IDisposable listening = Database.Listen(path, e =>
                events.Writer.TryWrite("event: " + e.Kind + "\ndata: "
                    + new JObject { ["path"] = e.Path, ["data"] = e.Data }.ToString(Formatting.None) + "\n\n"));
            try
            {
                Stream output = response.OutputStream;
                while (!stopping.IsCancellationRequested)
                {
                    string message;
                    using (var wait = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
                    {
                        wait.CancelAfter(KeepAliveInterval);
                        try
                        {
                            message = await events.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            if (stopping.IsCancellationRequested) break;
                            message = "event: keep-alive\ndata: null\n\n";
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    await output.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    await output.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The client disconnected.
            }
            finally
            {
                listening.Dispose();
                try { response.Close(); } catch (Exception) { try { response.Abort(); } catch (Exception) { } }
            }
        }

        // ---------------- sign-in ----------------

        private static Answer AuthError(string message) =>
            Answer.Json(new JObject
            {
                ["error"] = new JObject
                {
                    ["code"] = 400,
                    ["message"] = message,
                    ["errors"] = new JArray(new JObject { ["message"] = message, ["domain"] = "global", ["reason"] = "invalid" }),
                },
            }, 400);

        /// <summary>
        /// The API key that the Identity Toolkit endpoint requires as the key query parameter is
        /// not checked. isNewUser is always false, where the real endpoint reports true on a user's
        /// first sign-in.
        /// </summary>
        private Answer SignIn(string body)
        {
            JObject request;
            try { request = JObject.Parse(body); }
            catch (JsonException) { return AuthError("INVALID_JSON"); }
            string token = request["token"]?.Type == JTokenType.String ? (string)request["token"] : null;
            if (string.IsNullOrEmpty(token)) return AuthError("MISSING_CUSTOM_TOKEN");
            string uid = Tokens.RedeemCustomToken(token);
            if (uid == null) return AuthError("INVALID_CUSTOM_TOKEN");
            return Answer.Json(new JObject
            {
                ["kind"] = "identitytoolkit#VerifyCustomTokenResponse",
                ["idToken"] = Tokens.NewIdToken(uid),
                ["refreshToken"] = Tokens.NewRefreshToken(uid),
                ["expiresIn"] = Tokens.IdTokenSeconds.ToString(),
                ["isNewUser"] = false,
                ["localId"] = uid,
            });
        }

        private Answer Refresh(string body)
        {
            var form = ParseForm(body);
            if (!form.TryGetValue("grant_type", out string grant) || grant != "refresh_token") return AuthError("INVALID_GRANT_TYPE");
            form.TryGetValue("refresh_token", out string refreshToken);
            if (string.IsNullOrEmpty(refreshToken)) return AuthError("MISSING_REFRESH_TOKEN");
            string uid = Tokens.UidOfRefreshToken(refreshToken);
            if (uid == null) return AuthError("INVALID_REFRESH_TOKEN");
            string idToken = Tokens.NewIdToken(uid);
            return Answer.Json(new JObject
            {
                ["access_token"] = idToken,
                ["expires_in"] = Tokens.IdTokenSeconds.ToString(),
                ["token_type"] = "Bearer",
                ["refresh_token"] = refreshToken,
                ["id_token"] = idToken,
                ["user_id"] = uid,
                ["project_id"] = "partygame-local",
            });
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in (body ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                form[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }

        // ---------------- functions ----------------

        private Answer CallFunction(string name, HttpListenerRequest request, string body)
        {
            JObject json = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try { json = ParseJson(body) as JObject; }
                catch (JsonException) { return new CallableError("INVALID_ARGUMENT", "Request body is not JSON.").ToAnswer(); }
            }
            string uid = null;
            string authorization = request.Headers["Authorization"];
            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                string idToken = authorization.Substring(7).Trim();
                uid = Tokens.UidOfIdToken(idToken);
                if (uid == null && idToken.Length > 0)
                    return new CallableError("UNAUTHENTICATED", "The ID token is not valid.").ToAnswer();
            }
            return Functions.Call(new FunctionCall { Name = name, Body = json, Uid = uid, BaseUrl = BaseUrl });
        }
    }
}
