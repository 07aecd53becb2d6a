// Stand-in for Box's V2 client (Box.FileSharing.Providers.V2): HTTP+JSON calls to the Box service at BOX_SERVICE_URL
// (default http://127.0.0.1:5080/). Non-2xx answers become BoxException (status + the service's error code in the
// message), no answer becomes BoxException with status 0; a failed download stays the WebException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Box.FileSharing.Internal.JsonFormatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Box.FileSharing.Providers.V2
{
    /// <summary>The client's identity at the service and how it reaches it.</summary>
    public class V2ClientInfo
    {
        public V2ClientInfo(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; }
        public string ClientSecret { get; }

        /// <summary>Proxy used for every request (null: the system's).</summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>User-Agent sent with every request.</summary>
        public string UserAgent { get; set; }
    }

    public class BoxV2 : IFileSharingProvider
    {
        public BoxV2(V2ClientInfo clientInfo)
        {
            ClientInfo = clientInfo;
        }

        public V2ClientInfo ClientInfo { get; }

        /// <summary>The session API calls are made with (set by AuthorizeClient and RefreshSession).</summary>
        public OAuthSession Session { get; set; }

        /// <summary>The service's address: BOX_SERVICE_URL or http://127.0.0.1:5080/, always ending in '/'.</summary>
        public static string BaseUrl
        {
            get
            {
                var url = Environment.GetEnvironmentVariable("BOX_SERVICE_URL");
                if (string.IsNullOrWhiteSpace(url)) url = "http://127.0.0.1:5080/";
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        #region Sign-in

        public IBoxResponse<OAuthSession> AuthorizeClient(string authorizationCode) =>
            Token("grant_type=authorization_code&code=" + Escape(authorizationCode));

        /// <summary>Exchanges a refresh token for a new token pair (the old pair stops working).</summary>
        public IBoxResponse<OAuthSession> RefreshSession(string refreshToken) =>
            Token("grant_type=refresh_token&refresh_token=" + Escape(refreshToken));

        /// <summary>Revokes a token and its pair.</summary>
        public IBoxResponse<bool> RevokeToken(string token) =>
            Done(Send<object>("POST", "oauth2/revoke", form: "token=" + Escape(token) + ClientForm, authorize: false));

        private IBoxResponse<OAuthSession> Token(string form)
        {
            var response = Send<OAuthSession>("POST", "oauth2/token", form: form + ClientForm, authorize: false);
            Session = response.ResponseObject;
            return response;
        }

        private string ClientForm => "&client_id=" + Escape(ClientInfo.ClientId) + "&client_secret=" + Escape(ClientInfo.ClientSecret);

        #endregion

        #region Users, add-in version

        public IBoxResponse<BoxUser> GetUser() => Send<BoxUser>("GET", "2.0/users/me");

        public IBoxResponse<BoxAddInVersion> GetLatestAddInVersion(string application) =>
            Send<BoxAddInVersion>("GET", "2.0/addins/latest_version?application=" + Escape(application));

        #endregion

        #region Files

        public IBoxResponse<BoxFile> GetFile(string id, List<string> fields = null) =>
            Send<BoxFile>("GET", "2.0/files/" + Escape(id) + Fields("?", fields));

        /// <summary>Creates or changes the file's shared link; a null request removes it. removeUnsharedAt clears the expiry.</summary>
        public IBoxResponse<BoxFile> UpdateSharedLink(string fileId, BoxSharedLinkRequest request, bool removeUnsharedAt, List<string> fields = null)
        {
            JToken link = JValue.CreateNull();
            if (request != null)
            {
                var body = new JObject();
                if (!string.IsNullOrEmpty(request.Access) && request.Access != BoxSharedLinkAccessType.None.ToString()) body["access"] = request.Access;
                if (removeUnsharedAt) body["unshared_at"] = JValue.CreateNull();
                else if (request.UnsharedAt.HasValue) body["unshared_at"] = FormatDate(request.UnsharedAt.Value);
                if (request.Permissions != null) body["permissions"] = new JObject { ["can_download"] = request.Permissions.CanDownload };
                link = body;
            }
            return Send<BoxFile>("PUT", "2.0/files/" + Escape(fileId) + Fields("?", fields), new JObject { ["shared_link"] = link });
        }

        public IBoxResponse<BoxFile> LockFile(string id, DateTime? expiresAt) =>
            Send<BoxFile>("PUT", "2.0/files/" + Escape(id), new JObject
            {
                ["lock"] = new JObject
                {
                    ["type"] = "lock",
                    ["expires_at"] = expiresAt.HasValue ? (JToken)FormatDate(expiresAt.Value) : JValue.CreateNull(),
                    ["is_download_prevented"] = false,
                },
            });

        public IBoxResponse<BoxFile> UnlockFile(string id) =>
            Send<BoxFile>("PUT", "2.0/files/" + Escape(id), new JObject { ["lock"] = JValue.CreateNull() });

        public IBoxResponse<BoxFile> RenameFile(string id, string name) =>
            Send<BoxFile>("PUT", "2.0/files/" + Escape(id), new JObject { ["name"] = name });

        public IBoxResponse<bool> DeleteFile(string id) => Done(Send<object>("DELETE", "2.0/files/" + Escape(id)));

        /// <summary>Downloads the file's content to path, reporting percent done; a failed request throws its WebException.</summary>
        public void DownloadFile(string id, string path, CancellationToken token, IBoxProgress<int> progress)
        {
            token.ThrowIfCancellationRequested();
            var request = CreateRequest("GET", BaseUrl + "2.0/files/" + Escape(id) + "/content");
            var partPath = path + ".part";
            try
            {
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                {
                    using (var output = File.Create(partPath)) Copy(input, output, response.ContentLength, token, progress);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(partPath, path);
                }
            }
            catch (Exception ex)
            {
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch (IOException) { }
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                // Free the connection but keep the response readable: callers look at its status code.
                if (ex is WebException web && web.Response != null)
                    try { web.Response.GetResponseStream().Close(); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>Uploads a new file into a folder (201).</summary>
        public IBoxResponse<BoxFile> UploadFile(string path, string name, string folderId, CancellationToken token, IBoxProgress<int> progress) =>
            Upload("api/2.0/files/content", new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = folderId } }, path, name, token, progress);

        /// <summary>Uploads a new version of a file (201).</summary>
        public IBoxResponse<BoxFile> UploadNewVersion(string path, string name, string fileId, CancellationToken token, IBoxProgress<int> progress) =>
            Upload("api/2.0/files/" + Escape(fileId) + "/content", null, path, name, token, progress);

        private IBoxResponse<BoxFile> Upload(string relativeUrl, JObject attributes, string path, string name, CancellationToken token, IBoxProgress<int> progress)
        {
            token.ThrowIfCancellationRequested();
            var boundary = "----BoxUpload" + Guid.NewGuid().ToString("N");
            var head = new StringBuilder();
            if (attributes != null)
                head.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"attributes\"\r\n\r\n")
                    .Append(attributes.ToString(Formatting.None)).Append("\r\n");
            head.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"file\"; filename=\"")
                .Append(name.Replace("\"", string.Empty)).Append("\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            var tailBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            var request = CreateRequest("POST", BaseUrl + relativeUrl);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.AllowWriteStreamBuffering = false;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (token.Register(request.Abort))
            {
                request.ContentLength = headBytes.Length + file.Length + tailBytes.Length;
                try
                {
                    using (var body = request.GetRequestStream())
                    {
                        body.Write(headBytes, 0, headBytes.Length);
                        Copy(file, body, file.Length, token, progress);
                        body.Write(tailBytes, 0, tailBytes.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        var result = Read<BoxCollection<BoxFile>>(response);
                        return new BoxResponse<BoxFile> { StatusCode = result.StatusCode, ResponseObject = result.ResponseObject?.entries?.FirstOrDefault() };
                    }
                }
                catch (Exception ex) when (token.IsCancellationRequested && !(ex is OperationCanceledException))
                {
                    throw new OperationCanceledException(token);
                }
                catch (WebException ex)
                {
                    throw ToBoxException(ex);
                }
                catch (IOException ex)
                {
                    throw new BoxException(ex.Message, ex);
                }
            }
        }

        #endregion

        #region Folders, search

        public IBoxResponse<BoxFolder> GetFolder(string id, List<string> fields = null) =>
            Send<BoxFolder>("GET", "2.0/folders/" + Escape(id) + Fields("?", fields));

        public IBoxResponse<BoxCollection<BoxResource>> GetFolderItems(string id, int limit, int offset, List<string> fields = null) =>
            Send<BoxCollection<BoxResource>>("GET", "2.0/folders/" + Escape(id) + "/items?limit=" + limit + "&offset=" + offset + Fields("&", fields));

        /// <summary>Creates a folder (201).</summary>
        public IBoxResponse<BoxFolder> CreateFolder(string parentId, string name) =>
            Send<BoxFolder>("POST", "2.0/folders", new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = parentId } });

        public IBoxResponse<BoxFolder> RenameFolder(string id, string name) =>
            Send<BoxFolder>("PUT", "2.0/folders/" + Escape(id), new JObject { ["name"] = name });

        public IBoxResponse<bool> DeleteFolder(string id, bool recursive) =>
            Done(Send<object>("DELETE", "2.0/folders/" + Escape(id) + "?recursive=" + (recursive ? "true" : "false")));

        public IBoxResponse<BoxCollection<BoxResource>> Search(string query, int limit, int offset, List<string> fields = null) =>
            Send<BoxCollection<BoxResource>>("GET", "2.0/search?query=" + Escape(query) + "&limit=" + limit + "&offset=" + offset + Fields("&", fields));

        #endregion

        #region HTTP

        /// <summary>Sends a request (JSON body or form) and reads the JSON answer; API calls carry the session's bearer token.</summary>
        public IBoxResponse<T> Send<T>(string method, string relativeUrl, JToken json = null, string form = null, bool authorize = true)
        {
            // Mono's request streams wait on continuations scheduled on the caller's synchronization context or task scheduler:
            // on the UI thread, or in a task continuing there, that wait never ends. Such callers have the request made on the pool.
            if (SynchronizationContext.Current != null || System.Threading.Tasks.TaskScheduler.Current != System.Threading.Tasks.TaskScheduler.Default)
                return System.Threading.Tasks.Task.Run(() => Send<T>(method, relativeUrl, json, form, authorize)).GetAwaiter().GetResult();
            var request = CreateRequest(method, BaseUrl + relativeUrl, authorize);
            try
            {
                if (json != null || form != null)
                {
                    var data = Encoding.UTF8.GetBytes(json != null ? json.ToString(Formatting.None) : form);
                    request.ContentType = json != null ? "application/json" : "application/x-www-form-urlencoded";
                    request.ContentLength = data.Length;
                    using (var body = request.GetRequestStream()) body.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) return Read<T>(response);
            }
            catch (WebException ex)
            {
                throw ToBoxException(ex);
            }
        }

        private HttpWebRequest CreateRequest(string method, string url, bool authorize = true)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (ClientInfo.Proxy != null) request.Proxy = ClientInfo.Proxy;
            if (ClientInfo.UserAgent != null) request.UserAgent = ClientInfo.UserAgent;
            if (authorize) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Session?.AccessToken;
            return request;
        }

        private static BoxResponse<T> Read<T>(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new BoxResponse<T> { StatusCode = response.StatusCode, ResponseObject = BoxJson.Read<T>(reader.ReadToEnd()) };
        }

        private static IBoxResponse<bool> Done(IBoxResponse<object> response) =>
            new BoxResponse<bool> { StatusCode = response.StatusCode, ResponseObject = true };

        /// <summary>The service's error answer as BoxException: its status and "code: message"; status 0 when there was no answer.</summary>
        private static BoxException ToBoxException(WebException ex)
        {
            if (!(ex.Response is HttpWebResponse response)) return new BoxException(ex.Message, ex);
            using (response)
            {
                string code = null, message = null;
                try
                {
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        var error = JObject.Parse(reader.ReadToEnd());
                        code = (string)error["code"];
                        message = (string)error["message"];
                    }
                }
                catch (Exception) { }
                return new BoxException((code ?? response.StatusCode.ToString()) + ": " + (message ?? response.StatusDescription), ex) { StatusCode = response.StatusCode };
            }
        }

        private static void Copy(Stream input, Stream output, long length, CancellationToken token, IBoxProgress<int> progress)
        {
            var buffer = new byte[81920];
            long done = 0;
            int read, reported = -1;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                done += read;
                var percent = length > 0 ? (int)(done * 100 / length) : 0;
                if (percent != reported && percent < 100) progress?.Report(reported = percent);
            }
            token.ThrowIfCancellationRequested();
            progress?.Report(100);
        }

        public static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

        private static string Fields(string separator, List<string> fields) =>
            fields == null || fields.Count == 0 ? string.Empty : separator + "fields=" + Escape(string.Join(",", fields));

        /// <summary>ISO 8601 with offset; an unspecified time is taken as local time.</summary>
        private static string FormatDate(DateTime value) =>
            (value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        #endregion
    }
}
