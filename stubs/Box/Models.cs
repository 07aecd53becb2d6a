// Stand-in for Box's client library object model (Box.FileSharing): plain classes that both XmlSerializer
// (settings, session and recents files) and Newtonsoft JSON (the service's snake_case answers) handle.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Xml.Serialization;
using Box.FileSharing.Providers.EventStream;
using Newtonsoft.Json;

namespace Box.FileSharing
{
    public enum ResourceType { File, Folder, WebLink }

    public enum BoxSharedLinkAccessType { open, company, collaborators, remove, None }

    /// <summary>A file, folder or web link; "type" in JSON picks the class (see BoxResourceConverter).</summary>
    [XmlInclude(typeof(BoxFile)), XmlInclude(typeof(BoxFolder)), XmlInclude(typeof(BoxWebLink))]
    public class BoxResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonIgnore] public ResourceType Type { get; set; }
        public BoxFolder Parent { get; set; }
        [JsonProperty("path_collection")] public BoxCollection<BoxFolder> PathCollection { get; set; }
        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }
        public long? Size { get; set; }
        [JsonProperty("owned_by")] public BoxUser OwnedBy { get; set; }
    }

    public class BoxFile : BoxResource
    {
        public BoxFile() { Type = ResourceType.File; }
        public string Sha1 { get; set; }
        [JsonProperty("shared_link")] public BoxSharedLink SharedLink { get; set; }
        [JsonProperty("allowed_shared_link_access_levels")]
        public List<BoxSharedLinkAccessType> AllowedAccessLevels { get; set; } = new List<BoxSharedLinkAccessType>();
        public BoxLock Lock { get; set; }
    }

    public class BoxFolder : BoxResource
    {
        public BoxFolder() { Type = ResourceType.Folder; }
        [JsonProperty("has_collaborations")] public bool? HasCollaborators { get; set; }
    }

    public class BoxWebLink : BoxResource
    {
        public BoxWebLink() { Type = ResourceType.WebLink; }
        public string Url { get; set; }
    }

    public class BoxUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public BoxEnterprise Enterprise { get; set; }
    }

    public class BoxEnterprise
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class BoxLock
    {
        public string Id { get; set; }
        [JsonProperty("created_by")] public BoxUser CreatedBy { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("expires_at")] public DateTime? ExpiresAt { get; set; }
        [JsonProperty("is_download_prevented")] public bool IsDownloadPrevented { get; set; }
    }

    public class BoxCollection<T>
    {
        public int total_count { get; set; }
        public List<T> entries { get; set; }
    }

    /// <summary>An event of the service's event stream (or a local recent): what happened to which item, by whom, when.</summary>
    public class Recent
    {
        [JsonProperty("event_id")] public string EventId { get; set; }
        [JsonProperty("event_type")] public string EventType { get; set; }
        public BoxResource Source { get; set; }
        [JsonProperty("created_by")] public BoxUser CreatedBy { get; set; }
        [JsonProperty("created_at")] public DateTime CreatedAt { get; set; }
    }

    public class BoxSharedLink
    {
        public string Url { get; set; }
        [JsonProperty("download_url")] public string DownloadUrl { get; set; }
        public BoxSharedLinkAccessType? Access { get; set; }
        [JsonProperty("effective_access")] public BoxSharedLinkAccessType? EffectiveAccess { get; set; }
        [JsonProperty("unshared_at")] public DateTime? UnsharedAt { get; set; }
        public BoxPermission Permissions { get; set; }
    }

    /// <summary>What to set on a shared link: an access level name ("None" or null keeps the service's choice), expiry, permissions.</summary>
    public class BoxSharedLinkRequest
    {
        public string Access { get; set; }
        public DateTime? UnsharedAt { get; set; }
        public BoxPermission Permissions { get; set; }
    }

    public class BoxPermission
    {
        [JsonProperty("can_download")] public bool CanDownload { get; set; }
        [JsonProperty("can_preview")] public bool CanPreview { get; set; }
    }

    public class OAuthSession
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        [JsonProperty("token_type")] public string TokenType { get; set; }
    }

    /// <summary>Options of the event stream: the long-poll servers to wait on.</summary>
    public class EventOptions
    {
        [JsonProperty("chunk_size")] public int ChunkSize { get; set; }
        public RealtimeServer[] Entries { get; set; } = new RealtimeServer[0];
    }

    /// <summary>The latest version of the add-in the service offers.</summary>
    public class BoxAddInVersion
    {
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("download_url")] public string DownloadUrl { get; set; }
    }

    public class BoxException : Exception
    {
        public BoxException() { }
        public BoxException(string message) : base(message) { }
        public BoxException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>HTTP status of the service's answer; 0 when the service could not be reached.</summary>
        public HttpStatusCode StatusCode { get; set; }
    }

    public interface IBoxResponse<T>
    {
        HttpStatusCode StatusCode { get; }
        T ResponseObject { get; }
    }

    public class BoxResponse<T> : IBoxResponse<T>
    {
        public HttpStatusCode StatusCode { get; set; }
        public T ResponseObject { get; set; }
    }

    public interface IBoxProgress<T>
    {
        event ProgressChangedEventHandler ProgressChangedHandler;
        void Report(T value);
    }

    /// <summary>A file sharing service the add-in signs in to.</summary>
    public interface IFileSharingProvider
    {
        IBoxResponse<OAuthSession> AuthorizeClient(string authorizationCode);
        IBoxResponse<BoxUser> GetUser();
    }
}
