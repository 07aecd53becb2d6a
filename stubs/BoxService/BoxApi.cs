// Stand-in for the Box service: the sign-in, content API, events and long-poll handlers (all state access under one lock).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace BoxService
{
    public partial class BoxServer
    {
        #region Accounts and sign-in

        Account Acc(string id) => Accounts.Users.FirstOrDefault(a => a.Id == id);
        Account AccountByLogin(string login) => Accounts.Users.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));

        Token Issue(Account a)
        {
            var t = new Token { Access = NewSecret(), Refresh = NewSecret(), UserId = a.Id, Expires = Now.AddSeconds(TokenLifetime) };
            state.Tokens.Add(t);
            Save();
            return t;
        }

        Account Authenticate(HttpListenerContext ctx)
        {
            var h = ctx.Request.Headers["Authorization"] ?? "";
            var value = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
            var t = value == null ? null : state.Tokens.FirstOrDefault(x => x.Access == value);
            var a = t == null ? null : Acc(t.UserId);
            if (a == null || t.Revoked || t.Expires <= Now) throw new BoxError(401, "unauthorized", "The access token is missing, unknown, expired or revoked");
            return a;
        }

        void OAuth(HttpListenerContext ctx, string method, string what)
        {
            if (what == "authorize" && method == "GET")
            {
                var q = ctx.Request.QueryString;
                if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"])) throw Bad("response_type=code and client_id are required");
                var code = NewSecret();
                lock (gate)
                {
                    var a = AccountByLogin(WebLogin) ?? throw Bad("No account is signed in on the web");
                    state.Codes.RemoveAll(c => c.Expires <= Now);
                    // An authorization code stays valid for 60 seconds in this stub, unlike Box,
                    // where a code expires 30 seconds after it is issued.
                    state.Codes.Add(new AuthCode { Code = code, UserId = a.Id, Expires = Now.AddSeconds(60) });
                    Save();
                }
                var target = q["redirect_uri"] ?? RedirectUrl;
                target += (target.Contains("?") ? "&" : "?") + "code=" + code + (q["state"] == null ? "" : "&state=" + Uri.EscapeDataString(q["state"]));
                ctx.Response.Redirect(target);
                ctx.Response.ContentLength64 = 0;
                ctx.Response.Close();
                return;
            }
            if (method != "POST" || (what != "token" && what != "revoke")) throw NotFound();
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ReadBody(ctx)));
            JObject answer = null;
            lock (gate)
            {
                if (what == "revoke")
                {
                    var value = form["token"];
                    foreach (var t in state.Tokens.Where(x => value != null && (x.Access == value || x.Refresh == value))) t.Revoked = true;
                    Save();
                }
                else
                {
                    Account a = null;
                    if (form["grant_type"] == "authorization_code")
                    {
                        var c = state.Codes.FirstOrDefault(x => x.Code == form["code"] && x.Expires > Now);
                        if (c != null) { state.Codes.Remove(c); a = Acc(c.UserId); }
                    }
                    else if (form["grant_type"] == "refresh_token")
                    {
                        var t = state.Tokens.FirstOrDefault(x => !x.Revoked && x.Refresh == form["refresh_token"]);
                        if (t != null) { t.Revoked = true; a = Acc(t.UserId); }
                    }
                    if (a == null) throw new BoxError(400, "invalid_grant", "The authorization code or refresh token is invalid, used or expired");
                    var n = Issue(a);
                    answer = new JObject { ["access_token"] = n.Access, ["refresh_token"] = n.Refresh, ["expires_in"] = TokenLifetime, ["token_type"] = "bearer" };
                }
            }
            Send(ctx, 200, answer);
        }

        JObject UserJson(Account a, bool full)
        {
            var o = new JObject { ["type"] = "user", ["id"] = a.Id, ["name"] = a.Name, ["login"] = a.Login };
            if (full)
            {
                o["enterprise"] = a.Enterprise == null ? Null : new JObject { ["type"] = "enterprise", ["id"] = a.Enterprise.Id, ["name"] = a.Enterprise.Name };
                o["space_amount"] = a.Quota;
                o["space_used"] = Used(a);
            }
            return o;
        }

        #endregion

        #region Items

        static JToken Null => JValue.CreateNull();
        static string ExtId(Item i) => i.ParentId == null && i.Type == "folder" ? "0" : i.Id;
        IEnumerable<Item> Children(string id) => state.Items.Values.Where(i => i.ParentId == id).ToList();
        string Blob(string versionId) => Path.Combine(blobs, versionId);
        long Used(Account a) => state.Items.Values.Where(i => i.OwnerId == a.Id).Sum(i => i.Versions.Sum(v => v.Size));
        static string[] Allowed(Account owner) => owner.Enterprise != null ? new[] { "open", "company", "collaborators" } : new[] { "open", "collaborators" };

        static string Str(JToken t, string key, string sub = null)
        {
            var v = (t as JObject)?[key];
            if (sub != null) v = (v as JObject)?[sub];
            return v is JValue j && j.Value != null ? Convert.ToString(j.Value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        /// <summary>An item by id that the caller may see (its own, or a file of its enterprise); write access needs ownership.</summary>
        Item Find(string id, Account u, string type, bool write)
        {
            if (id == null || !state.Items.TryGetValue(id, out var it) || it.Type != type || it.ParentId == null) throw NotFound("Not Found: no " + type + " with id " + id);
            if (it.OwnerId != u.Id)
            {
                var e = Acc(it.OwnerId)?.Enterprise;
                if (e == null || u.Enterprise == null || e.Id != u.Enterprise.Id) throw NotFound("Not Found: no " + type + " with id " + id);
                if (write) throw Denied();
            }
            return it;
        }

        Item Folder(string id, Account u, bool write) => id == "0" ? state.Items[RootId(u)] : Find(id, u, "folder", write);

        Link ActiveLink(Item f)
        {
            if (f.Link != null && f.Link.UnsharedAt <= Now) { f.Link = null; dirty = true; }
            return f.Link;
        }

        Lock ActiveLock(Item f)
        {
            if (f.Lock != null && f.Lock.ExpiresAt <= Now) { f.Lock = null; dirty = true; }
            return f.Lock;
        }

        bool LockedByOther(Item f, Account u) => f.Type == "file" && ActiveLock(f) is Lock l && l.UserId != u.Id;

        long Size(Item i) => i.Type == "file" ? i.Versions.Last().Size : i.Type == "folder" ? Children(i.Id).Sum(Size) : 0;

        JObject Mini(Item i)
        {
            var o = new JObject { ["type"] = i.Type, ["id"] = ExtId(i), ["name"] = i.Name };
            if (i.Type == "file") o["sha1"] = i.Versions.Last().Sha1;
            return o;
        }

        JObject Render(Item i)
        {
            if (i.Type == "web_link") return new JObject { ["type"] = "web_link", ["id"] = i.Id, ["name"] = i.Name, ["url"] = i.Url };
            var path = new JArray();
            for (var p = i.ParentId; p != null; p = state.Items[p].ParentId) path.AddFirst(Mini(state.Items[p]));
            var owner = Acc(i.OwnerId);
            var o = new JObject
            {
                ["type"] = i.Type, ["id"] = ExtId(i), ["name"] = i.Name,
                ["parent"] = i.ParentId == null ? Null : Mini(state.Items[i.ParentId]),
                ["path_collection"] = new JObject { ["total_count"] = path.Count, ["entries"] = path },
                ["modified_at"] = Date(i.ModifiedAt), ["size"] = Size(i), ["owned_by"] = UserJson(owner, false)
            };
            // has_collaborations is always false in this stub, unlike Box, which reports whether
            // the folder actually has collaborations.
            if (i.Type == "folder") { o["has_collaborations"] = false; return o; }
            o["sha1"] = i.Versions.Last().Sha1;
            var l = ActiveLink(i);
            // effective_access always repeats access in this stub, unlike Box, where it can be
            // narrower than the requested level when enterprise settings restrict shared links.
            o["shared_link"] = l == null ? Null : new JObject
            {
                ["url"] = BaseUrl + "s/" + l.Token, ["download_url"] = BaseUrl + "shared/static/" + l.Token + Path.GetExtension(i.Name),
                ["access"] = l.Access, ["effective_access"] = l.Access, ["unshared_at"] = Date(l.UnsharedAt),
                ["permissions"] = new JObject { ["can_download"] = l.CanDownload, ["can_preview"] = true }
            };
            var k = ActiveLock(i);
            o["lock"] = k == null ? Null : new JObject
            {
                ["type"] = "lock", ["id"] = k.Id, ["created_by"] = UserJson(Acc(k.UserId), false), ["created_at"] = Date(k.CreatedAt),
                ["expires_at"] = Date(k.ExpiresAt), ["is_download_prevented"] = k.DownloadPrevented
            };
            o["allowed_shared_link_access_levels"] = new JArray(Allowed(owner));
            return o;
        }

        static JObject Page(IList<JObject> all, System.Collections.Specialized.NameValueCollection q, int defaultLimit)
        {
            int offset = Int(q["offset"], 0, 0), limit = Int(q["limit"], 1, defaultLimit);
            return new JObject { ["total_count"] = all.Count, ["entries"] = new JArray(all.Skip(offset).Take(limit)), ["offset"] = offset, ["limit"] = limit };
        }

        JObject FolderItems(Item f, System.Collections.Specialized.NameValueCollection q) =>
            Page(Children(f.Id).OrderBy(i => i.Type == "folder" ? 0 : i.Type == "file" ? 1 : 2).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Select(Render).ToList(), q, 100);

        JObject Search(Account u, System.Collections.Specialized.NameValueCollection q)
        {
            var text = q["query"];
            if (string.IsNullOrEmpty(text)) throw Bad("query is required");
            // Search here matches only items the caller owns, and only by name, unlike Box, which
            // also finds items shared with the user and matches file content, descriptions and
            // tags.
            return Page(state.Items.Values.Where(i => i.OwnerId == u.Id && i.ParentId != null && i.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Select(Render).ToList(), q, 30);
        }

        /// <summary>Checks a name and that no other item in the folder has it (409 naming the conflicting item's id).</summary>
        string CheckName(string name, Item parent, Item self)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == ".." || name.Length > 255) throw Bad("Invalid item name");
            var c = Children(parent.Id).FirstOrDefault(i => i != self && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c != null) throw new BoxError(409, "item_name_in_use", "Item with the same name already exists: " + c.Id);
            return name;
        }

        JObject CreateFolder(Account u, JObject b)
        {
            var parent = Folder(Str(b, "parent", "id") ?? throw Bad("parent.id is required"), u, true);
            var f = new Item { Id = state.NewId(), Type = "folder", Name = CheckName(Str(b, "name"), parent, null), ParentId = parent.Id, OwnerId = u.Id, ModifiedAt = Now };
            state.Items[f.Id] = f;
            AddEvent("ITEM_CREATE", u, f);
            return Render(f);
        }

        /// <summary>Rename ("name") and move ("parent":{"id"}) of a folder or file.</summary>
        JObject UpdateItem(Item it, Account u, JObject b)
        {
            string name = Str(b, "name"), pid = Str(b, "parent", "id");
            if (name == null && pid == null) return Render(it);
            if (it.ParentId == null) throw Denied();
            if (LockedByOther(it, u)) throw Locked();
            var parent = pid == null ? state.Items[it.ParentId] : Folder(pid, u, true);
            for (var p = parent; p != null; p = p.ParentId == null ? null : state.Items[p.ParentId])
                if (p == it) throw Bad("A folder cannot be moved into itself");
            CheckName(name ?? it.Name, parent, it);
            bool renamed = name != null && name != it.Name, moved = parent.Id != it.ParentId;
            it.Name = name ?? it.Name;
            it.ParentId = parent.Id;
            it.ModifiedAt = Now;
            if (renamed) AddEvent("ITEM_RENAME", u, it);
            if (moved) AddEvent("ITEM_MOVE", u, it);
            return Render(it);
        }

        JObject UpdateFile(string id, Account u, JObject b)
        {
            var f = Find(id, u, "file", b.Properties().Any(p => p.Name != "lock"));
            UpdateItem(f, u, b);
            if (b.TryGetValue("shared_link", out var sl)) SharedLink(f, u, sl);
            if (b.TryGetValue("lock", out var lk)) LockOrUnlock(f, u, lk);
            return Render(f);
        }

        void SharedLink(Item f, Account u, JToken sl)
        {
            var owner = Acc(f.OwnerId);
            if (sl.Type == JTokenType.Null)
            {
                if (ActiveLink(f) != null) { f.Link = null; AddEvent("ITEM_SHARED_UPDATE", u, f); }
                return;
            }
            if (!(sl is JObject o)) throw Bad("shared_link must be an object or null");
            var link = ActiveLink(f)?.Clone() ?? new Link { Token = NewSecret(), Access = owner.Enterprise != null ? "company" : "open" };
            var access = Str(o, "access");
            if (access != null)
            {
                if (!Allowed(owner).Contains(access)) throw Bad("Shared link access level not allowed: " + access);
                link.Access = access;
            }
            if (o.TryGetValue("unshared_at", out var ua))
            {
                var d = ParseDate(ua, "unshared_at");
                if (d <= Now) throw Bad("unshared_at must be a date in the future");
                link.UnsharedAt = d;
            }
            if ((o["permissions"] as JObject)?["can_download"] is JValue cd && cd.Type == JTokenType.Boolean) link.CanDownload = (bool)cd;
            f.Link = link;
            AddEvent("ITEM_SHARED_UPDATE", u, f);
        }

        void LockOrUnlock(Item f, Account u, JToken lk)
        {
            var l = ActiveLock(f);
            if (lk.Type == JTokenType.Null)
            {
                if (l == null) return;
                if (l.UserId != u.Id && f.OwnerId != u.Id) throw Denied();
                f.Lock = null;
                AddEvent("LOCK_DESTROY", u, f);
                return;
            }
            if (!(lk is JObject o)) throw Bad("lock must be an object or null");
            if (l != null && l.UserId != u.Id) throw Locked();
            var expires = ParseDate(o["expires_at"], "lock.expires_at");
            if (expires <= Now) throw Bad("lock.expires_at must be a date in the future");
            f.Lock = new Lock { Id = l?.Id ?? state.NewId(), UserId = u.Id, CreatedAt = l?.CreatedAt ?? Now, ExpiresAt = expires, DownloadPrevented = o["is_download_prevented"]?.Type == JTokenType.Boolean && (bool)o["is_download_prevented"] };
            if (l == null) AddEvent("LOCK_CREATE", u, f);
        }

        void DeleteItem(Item it, Account u, bool recursive)
        {
            if (it.ParentId == null) throw Denied();
            if (LockedByOther(it, u)) throw Locked();
            if (it.Type == "folder" && !recursive && Children(it.Id).Any()) throw Bad("The folder is not empty");
            AddEvent("ITEM_TRASH", u, it);
            // Deleting removes the item, its whole subtree and every version's blob at once in
            // this stub, unlike Box, which moves deleted items to the trash, where they can still
            // be restored.
            Remove(it);
        }

        void Remove(Item it)
        {
            foreach (var c in Children(it.Id)) Remove(c);
            foreach (var v in it.Versions) File.Delete(Blob(v.Id));
            state.Items.Remove(it.Id);
        }

        byte[] Download(HttpListenerContext ctx, Item f, Account u)
        {
            if (LockedByOther(f, u) && f.Lock.DownloadPrevented) throw Denied();
            // The content is read and returned here with no redirect, unlike Box, which answers a
            // file content download with a 302 redirect to a separate download URL.
            var bytes = File.ReadAllBytes(Blob(f.Versions.Last().Id));
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(f.Name));
            AddEvent("ITEM_DOWNLOAD", u, f);
            return bytes;
        }

        /// <summary>A new file in a folder (fileId null) or a new version of a file, from a multipart body.</summary>
        JObject Upload(Account u, string fileId, byte[] body, string contentType)
        {
            var parts = Multipart.Parse(body, contentType) ?? throw Bad("Expected a multipart/form-data body");
            var file = parts.FirstOrDefault(p => p.Name == "file") ?? parts.FirstOrDefault(p => p.FileName != null) ?? throw Bad("The file part is missing");
            var attrPart = parts.FirstOrDefault(p => p.Name == "attributes");
            var attrs = attrPart == null ? new JObject() : ParseJson(Encoding.UTF8.GetString(attrPart.Data));
            Item f;
            if (fileId == null)
            {
                if (attrPart == null) throw Bad("The attributes part is missing");
                var parent = Folder(Str(attrs, "parent", "id") ?? throw Bad("parent.id is required"), u, true);
                var name = CheckName(Str(attrs, "name") ?? file.FileName, parent, null);
                Quota(u, file.Data.LongLength);
                f = new Item { Id = state.NewId(), Type = "file", Name = name, ParentId = parent.Id, OwnerId = u.Id };
                state.Items[f.Id] = f;
            }
            else
            {
                f = Find(fileId, u, "file", false);
                if (LockedByOther(f, u)) throw Locked();
                var name = Str(attrs, "name");
                if (name != null) CheckName(name, state.Items[f.ParentId], f);
                Quota(Acc(f.OwnerId), file.Data.LongLength);
                f.Name = name ?? f.Name;
            }
            var v = new FileVersion { Id = state.NewId(), Size = file.Data.LongLength, CreatedAt = Now, CreatedBy = u.Id };
            using (var sha = SHA1.Create()) v.Sha1 = string.Concat(sha.ComputeHash(file.Data).Select(x => x.ToString("x2")));
            File.WriteAllBytes(Blob(v.Id), file.Data);
            f.Versions.Add(v);
            f.ModifiedAt = Now;
            AddEvent("ITEM_UPLOAD", u, f);
            return new JObject { ["total_count"] = 1, ["entries"] = new JArray(Render(f)) };
        }

        void Quota(Account owner, long size)
        {
            if (Used(owner) + size > owner.Quota) throw new BoxError(403, "storage_limit_exceeded", "Account storage limit reached");
        }

        void SharedPage(HttpListenerContext ctx, string token)
        {
            string name;
            lock (gate) name = state.Items.Values.FirstOrDefault(i => i.Type == "file" && ActiveLink(i)?.Token == token)?.Name ?? throw NotFound("Shared link not found");
            Send(ctx, 200, "<html><head><title>" + HttpUtility.HtmlEncode(name) + " | Box</title></head><body>" + HttpUtility.HtmlEncode(name) + "</body></html>", "text/html; charset=utf-8");
        }

        void SharedDownload(HttpListenerContext ctx, string token)
        {
            byte[] bytes;
            lock (gate)
            {
                var f = state.Items.Values.FirstOrDefault(i => i.Type == "file" && ActiveLink(i)?.Token == token) ?? throw NotFound("Shared link not found");
                if (!f.Link.CanDownload) throw Denied();
                bytes = File.ReadAllBytes(Blob(f.Versions.Last().Id));
            }
            SendBytes(ctx, bytes);
        }

        #endregion

        #region Events and long-poll

        void AddEvent(string type, Account u, Item it)
        {
            state.Events.Add(new Event { Seq = ++state.LastSeq, Type = type, UserId = u.Id, ItemId = ExtId(it), ItemType = it.Type, ItemName = it.Name, OwnerId = it.OwnerId, CreatedAt = Now });
            dirty = true;
            Monitor.PulseAll(gate);
        }

        static bool Touches(Event e, string userId) => e.UserId == userId || e.OwnerId == userId;

        JObject Events(Account u, System.Collections.Specialized.NameValueCollection q)
        {
            var list = new List<Event>();
            int limit = Int(q["limit"], 1, 100);
            if (q["stream_position"] != "now")
            {
                long pos = long.TryParse(q["stream_position"], out var p) ? p : 0;
                list = state.Events.Where(e => e.Seq > pos && Touches(e, u.Id)).Take(limit).ToList();
            }
            var entries = new JArray(list.Select(e => new JObject
            {
                ["type"] = "event", ["event_id"] = e.Seq.ToString(), ["event_type"] = e.Type, ["created_by"] = UserJson(Acc(e.UserId), false),
                ["created_at"] = Date(e.CreatedAt),
                ["source"] = state.Items.TryGetValue(e.ItemId, out var it) ? Render(it) : new JObject { ["type"] = e.ItemType, ["id"] = e.ItemId, ["name"] = e.ItemName }
            }));
            return new JObject { ["chunk_size"] = list.Count, ["next_stream_position"] = list.Count == limit ? list.Last().Seq : state.LastSeq, ["entries"] = entries };
        }

        JObject EventOptions(Account u)
        {
            state.Channels.RemoveAll(c => c.CreatedAt < Now.AddDays(-1));
            var ch = new Channel { Id = NewSecret(), UserId = u.Id, Position = state.LastSeq, CreatedAt = Now };
            state.Channels.Add(ch);
            var url = "http://127.0.0.1:" + LongPollPort + "/subscribe?channel=" + ch.Id + "&stream_type=all";
            return new JObject
            {
                ["chunk_size"] = 1,
                ["entries"] = new JArray(new JObject { ["type"] = "realtime_server", ["url"] = url, ["ttl"] = "10", ["max_retries"] = "10", ["retry_timeout"] = LongPollTimeout })
            };
        }

        /// <summary>The long-poll: new_change once an event after the channel's position touches its user, else reconnect after the timeout.</summary>
        void HandlePoll(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath.Trim('/') != "subscribe") throw NotFound();
            var id = ctx.Request.QueryString["channel"];
            string message;
            lock (gate)
            {
                var ch = state.Channels.FirstOrDefault(c => c.Id == id) ?? throw NotFound("Unknown channel");
                var deadline = Now.AddSeconds(LongPollTimeout);
                while (true)
                {
                    var hit = state.Events.LastOrDefault(e => e.Seq > ch.Position && Touches(e, ch.UserId));
                    if (hit != null) { ch.Position = hit.Seq; Save(); message = "new_change"; break; }
                    var left = deadline - Now;
                    if (stopped || left <= TimeSpan.Zero) { message = "reconnect"; break; }
                    Monitor.Wait(gate, left);
                }
            }
            Send(ctx, 200, new JObject { ["message"] = message });
        }

        #endregion
    }
}
