// Stand-in for the Box service: HTTP on loopback (sign-in, content API, events) and the events long-poll on a second port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BoxService
{
    /// <summary>An error answered as {"type":"error","status","code","message"}.</summary>
    public class BoxError : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public BoxError(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    /// <summary>The Box service stand-in: one HttpListener for the API, one for the long-poll, state in a data folder.</summary>
    public partial class BoxServer : IDisposable
    {
        readonly object gate = new object();
        readonly string stateFile, blobs;
        HttpListener api, poll;
        bool stopped, dirty;
        BoxState state;

        /// <summary>Creates the service; a port of 0 picks a free one.</summary>
        public BoxServer(int apiPort = 5080, int longPollPort = 5081, string dataFolder = "box-data", string accountsFile = null)
        {
            ApiPort = apiPort == 0 ? FreePort() : apiPort;
            LongPollPort = longPollPort == 0 ? FreePort() : longPollPort;
            DataFolder = Path.GetFullPath(dataFolder);
            Accounts = AccountsData.Load(accountsFile);
            WebLogin = Accounts.Users[0].Login;
            stateFile = Path.Combine(DataFolder, "state.json");
            blobs = Path.Combine(DataFolder, "blobs");
        }

        #region Settings

        public int ApiPort { get; }
        public int LongPollPort { get; }
        public string DataFolder { get; }
        public AccountsData Accounts { get; }
        /// <summary>The account "signed in on the web": the one authorize approves.</summary>
        public string WebLogin { get; set; }
        /// <summary>Where authorize redirects when the request names no redirect_uri.</summary>
        public string RedirectUrl { get; set; } = "https://www.box.com/";
        /// <summary>Access token lifetime in seconds (expires_in).</summary>
        public int TokenLifetime { get; set; } = 3600;
        /// <summary>Seconds a long-poll waits before answering reconnect.</summary>
        public int LongPollTimeout { get; set; } = 60;
        /// <summary>Milliseconds each content API request waits before it is handled (a slow service); 0 by default.</summary>
        public int ApiDelay { get; set; }
        public string BaseUrl => "http://127.0.0.1:" + ApiPort + "/";

        #endregion

        #region Start and stop

        public void Start()
        {
            Directory.CreateDirectory(blobs);
            lock (gate)
            {
                state = BoxState.Load(stateFile);
                foreach (var a in Accounts.Users)
                    if (!state.Items.ContainsKey(RootId(a)))
                    {
                        state.Items[RootId(a)] = new Item { Id = RootId(a), Type = "folder", Name = "All Files", OwnerId = a.Id, ModifiedAt = Now };
                        foreach (var w in a.WebLinks ?? new List<WebLinkSeed>())
                        {
                            var id = state.NewId();
                            state.Items[id] = new Item { Id = id, Type = "web_link", Name = w.Name, Url = w.Url, ParentId = RootId(a), OwnerId = a.Id, ModifiedAt = Now };
                        }
                    }
                Save();
            }
            api = Listen(ApiPort, HandleApi);
            poll = Listen(LongPollPort, HandlePoll);
        }

        public void Stop() { Dispose(); }

        public void Dispose()
        {
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
            try { api?.Close(); } catch (Exception) { }
            try { poll?.Close(); } catch (Exception) { }
        }

        /// <summary>Signs the given login in directly (as authorize + token would) and returns its access token.</summary>
        public string SignIn(string login)
        {
            lock (gate) return Issue(AccountByLogin(login) ?? throw new ArgumentException("Unknown login " + login)).Access;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        HttpListener Listen(int port, Action<HttpListenerContext> handler)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { break; }
                    new Thread(() => Serve(ctx, handler)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = "BoxService:" + port }.Start();
            return listener;
        }

        /// <summary>
        /// Error bodies here carry only type, status, code and message, while the real Box error
        /// object also includes fields such as request_id and help_url.
        /// </summary>
        static void Serve(HttpListenerContext ctx, Action<HttpListenerContext> handler)
        {
            try { handler(ctx); }
            catch (BoxError e) { Send(ctx, e.Status, new JObject { ["type"] = "error", ["status"] = e.Status, ["code"] = e.Code, ["message"] = e.Message }); }
            catch (HttpListenerException) { }
            catch (Exception e) { Send(ctx, 500, new JObject { ["type"] = "error", ["status"] = 500, ["code"] = "internal_server_error", ["message"] = e.Message }); }
        }

        #endregion

        #region HTTP helpers

        static DateTime Now => DateTime.UtcNow;
        static string RootId(Account a) => "root-" + a.Id;
        static BoxError NotFound(string what = "Not Found") => new BoxError(404, "not_found", what);
        static BoxError Bad(string message) => new BoxError(400, "bad_request", message);
        static BoxError Denied() => new BoxError(403, "access_denied_insufficient_permissions", "Access denied - insufficient permission");
        static BoxError Locked() => new BoxError(403, "access_denied_item_locked", "The item is locked by another user");

        static void Send(HttpListenerContext ctx, int status, JToken json, string contentType = "application/json")
        {
            try
            {
                var bytes = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json.Type == JTokenType.String ? (string)json : json.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                if (json != null) ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
        }

        static void SendBytes(HttpListenerContext ctx, byte[] bytes)
        {
            try
            {
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
        }

        static byte[] ReadBody(HttpListenerContext ctx)
        {
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            return ms.ToArray();
        }

        static JObject JsonBody(HttpListenerContext ctx) => ParseJson(Encoding.UTF8.GetString(ReadBody(ctx)));

        static JObject ParseJson(string text)
        {
            try
            {
                using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    return JObject.Load(r);
            }
            catch (JsonException) { throw Bad("The request body is not a JSON object"); }
        }

        static string Date(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+00:00";
        static JToken Date(DateTime? d) => d.HasValue ? (JToken)Date(d.Value) : JValue.CreateNull();

        /// <summary>A date from a request; a missing or null value gives null.</summary>
        static DateTime? ParseDate(JToken t, string field)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (DateTimeOffset.TryParse((string)t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return d.UtcDateTime;
            throw Bad("Invalid date in " + field);
        }

        static string NewSecret()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        static int Int(string s, int min, int def) => int.TryParse(s, out var v) && v >= min ? v : def;

        #endregion

        #region Routing

        void HandleApi(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            if (path.StartsWith("api/")) path = path.Substring(4);
            var seg = path.Split('/');
            string method = ctx.Request.HttpMethod, s1 = seg.Length > 1 ? seg[1] : null, s2 = seg.Length > 2 ? seg[2] : null, s3 = seg.Length > 3 ? seg[3] : null;
            var query = ctx.Request.QueryString;
            if (path == "" && method == "GET") { Send(ctx, 200, "<html><head><title>Box</title></head><body>Box</body></html>", "text/html; charset=utf-8"); return; }
            if (seg[0] == "oauth2") { OAuth(ctx, method, s1); return; }
            if (seg[0] == "s" && s1 != null && method == "GET") { SharedPage(ctx, s1); return; }
            if (seg[0] == "shared" && s1 == "static" && s2 != null && method == "GET") { SharedDownload(ctx, Path.GetFileNameWithoutExtension(s2)); return; }
            if (seg[0] != "2.0" || s1 == null) throw NotFound();
            if (s1 == "addins" && s2 == "latest_version" && method == "GET")
            {
                if (!Accounts.Addins.TryGetValue(query["application"] ?? "PowerPoint", out var v)) throw NotFound("Unknown application");
                Send(ctx, 200, JObject.FromObject(v));
                return;
            }
            if (ApiDelay > 0) Thread.Sleep(ApiDelay);
            // Read the body before taking the lock, so a slow client never holds it.
            byte[] body = method == "POST" || method == "PUT" ? ReadBody(ctx) : null;
            int status = 200;
            JToken answer;
            byte[] content = null;
            lock (gate)
            {
                var u = Authenticate(ctx);
                dirty = method != "GET";
                try
                {
                    switch (s1 + " " + method + (s2 == null ? "" : s3 == null ? " id" : " id " + s3))
                    {
                        case "users GET id" when s2 == "me": answer = UserJson(u, true); break;
                        case "folders GET id": answer = Render(Folder(s2, u, false)); break;
                        case "folders GET id items": answer = FolderItems(Folder(s2, u, false), query); break;
                        case "folders POST": answer = CreateFolder(u, Json(body)); status = 201; break;
                        case "folders PUT id": answer = UpdateItem(Folder(s2, u, true), u, Json(body)); break;
                        case "folders DELETE id": DeleteItem(Folder(s2, u, true), u, query["recursive"] == "true"); answer = null; status = 204; break;
                        case "files GET id": answer = Render(Find(s2, u, "file", false)); break;
                        case "files PUT id": answer = UpdateFile(s2, u, Json(body)); break;
                        case "files DELETE id": DeleteItem(Find(s2, u, "file", true), u, false); answer = null; status = 204; break;
                        case "files GET id content": content = Download(ctx, Find(s2, u, "file", false), u); answer = null; break;
                        case "files POST id" when s2 == "content": answer = Upload(u, null, body, ctx.Request.ContentType); status = 201; break;
                        case "files POST id content": answer = Upload(u, s2, body, ctx.Request.ContentType); status = 201; break;
                        case "search GET": answer = Search(u, query); break;
                        case "events GET": answer = Events(u, query); break;
                        case "events OPTIONS": answer = EventOptions(u); break;
                        default: throw NotFound();
                    }
                }
                finally { if (dirty) Save(); }
            }
            if (content != null) SendBytes(ctx, content);
            else Send(ctx, status, answer);
        }

        static JObject Json(byte[] body) => ParseJson(Encoding.UTF8.GetString(body));

        void Save() { state.Save(stateFile); dirty = false; }

        #endregion
    }
}
