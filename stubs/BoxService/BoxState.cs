// Stand-in for the Box service: its accounts (from accounts.json) and its stored state
// (folders, files with versions, shared links, locks, codes, tokens, events), kept as one JSON file in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace BoxService
{
    /// <summary>An account of the service.</summary>
    public class Account
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("login")] public string Login;
        [JsonProperty("quota")] public long Quota;
        [JsonProperty("enterprise")] public Enterprise Enterprise;
        [JsonProperty("web_links")] public List<WebLinkSeed> WebLinks;
    }

    public class Enterprise
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
    }

    public class WebLinkSeed
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("url")] public string Url;
    }

    public class AddinVersion
    {
        [JsonProperty("version")] public string Version;
        [JsonProperty("download_url")] public string DownloadUrl;
    }

    /// <summary>The accounts file shipped beside the exe.</summary>
    public class AccountsData
    {
        [JsonProperty("users")] public List<Account> Users = new List<Account>();
        [JsonProperty("addins")] public Dictionary<string, AddinVersion> Addins = new Dictionary<string, AddinVersion>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads accounts.json beside the assembly, else the embedded copy.</summary>
        public static AccountsData Load(string path = null)
        {
            if (path == null)
                foreach (var dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(AccountsData).Assembly.Location) })
                    if (dir != null && File.Exists(Path.Combine(dir, "accounts.json"))) { path = Path.Combine(dir, "accounts.json"); break; }
            string text;
            if (path != null) text = File.ReadAllText(path);
            else
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BoxService.accounts.json"))
                using (var r = new StreamReader(s)) text = r.ReadToEnd();
            var data = JsonConvert.DeserializeObject<AccountsData>(text);
            data.Addins = new Dictionary<string, AddinVersion>(data.Addins, StringComparer.OrdinalIgnoreCase);
            return data;
        }
    }

    /// <summary>A folder, file or web link. A root folder (id "0" to its owner) has no parent.</summary>
    public class Item
    {
        public string Id, Type, Name, ParentId, OwnerId, Url;
        public DateTime ModifiedAt;
        public List<FileVersion> Versions = new List<FileVersion>();
        public Link Link;
        public Lock Lock;
    }

    public class FileVersion
    {
        public string Id, Sha1, CreatedBy;
        public long Size;
        public DateTime CreatedAt;
    }

    public class Link
    {
        public string Token, Access;
        public DateTime? UnsharedAt;
        public bool CanDownload = true;
        public Link Clone() { return (Link)MemberwiseClone(); }
    }

    public class Lock
    {
        public string Id, UserId;
        public DateTime CreatedAt;
        public DateTime? ExpiresAt;
        public bool DownloadPrevented;
    }

    public class AuthCode
    {
        public string Code, UserId;
        public DateTime Expires;
    }

    public class Token
    {
        public string Access, Refresh, UserId;
        public DateTime Expires;
        public bool Revoked;
    }

    /// <summary>One entry of the event log; the item's name and type are kept for items since deleted.</summary>
    public class Event
    {
        public long Seq;
        public string Type, UserId, ItemId, ItemType, ItemName, OwnerId;
        public DateTime CreatedAt;
    }

    /// <summary>A long-poll channel handed out by OPTIONS events: its user and the last event position it reported.</summary>
    public class Channel
    {
        public string Id, UserId;
        public long Position;
        public DateTime CreatedAt;
    }

    /// <summary>Everything the service stores; saved whole after each change.</summary>
    public class BoxState
    {
        public long NextId = 100000, LastSeq;
        public Dictionary<string, Item> Items = new Dictionary<string, Item>();
        public List<AuthCode> Codes = new List<AuthCode>();
        public List<Token> Tokens = new List<Token>();
        public List<Event> Events = new List<Event>();
        public List<Channel> Channels = new List<Channel>();

        public string NewId() { return (NextId++).ToString(); }

        public static BoxState Load(string file)
        {
            return File.Exists(file) ? JsonConvert.DeserializeObject<BoxState>(File.ReadAllText(file)) : new BoxState();
        }

        public void Save(string file)
        {
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
    }
}
