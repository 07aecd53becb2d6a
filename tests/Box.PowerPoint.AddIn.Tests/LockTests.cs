using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>Lock / Unlock: the ribbon button, auto-lock on open, auto-unlock on close, another user's lock through the events long-poll.</summary>
    [Collection("AddIn")]
    public class LockTests : IDisposable
    {
        private const string Alice = "alice@example.com", Bob = "bob@example.com";
        private readonly AddInFixture _fixture;
        private readonly string _alice, _bob;

        public LockTests(AddInFixture fixture)
        {
            _fixture = fixture;
            _fixture.SignIn(Alice);
            _alice = fixture.Service.SignIn(Alice);
            _bob = fixture.Service.SignIn(Bob);
        }

        public void Dispose()
        {
            _fixture.Service.ApiDelay = 0;
            _fixture.Window.OpenPresentation(_fixture.Presentation);
        }

        [Fact]
        public void LockUnlockLocksAndUnlocksTheFileAtTheServiceAndTheButtonFollows()
        {
            var id = OpenFromBox(Upload());
            Assert.True(ShowsLocked(AutoLocked), "auto lock not shown");

            _fixture.Click("LockUnlock");
            Assert.True(AddInFixture.WaitFor(() => Lock(id) == null), "not unlocked at the service");
            Assert.True(ShowsUnlocked());

            _fixture.Click("LockUnlock");
            Assert.True(AddInFixture.WaitFor(() => LockedBy(id) == Alice), "not locked at the service");
            Assert.Equal(JTokenType.Null, Lock(id)["expires_at"].Type);
            Assert.True(ShowsLocked(LockedTooltip(Alice)));
        }

        [Fact]
        public void OpeningLocksForThirtyMinutesRenewsANearExpiryLockAndLeavesAnotherUsersLockAlone()
        {
            var free = OpenFromBox(Upload());
            Assert.True(AddInFixture.WaitFor(() => LockedBy(free) == Alice), "not auto-locked");
            var expires = ExpiresAt(free).Value;
            Assert.InRange(expires, DateTime.UtcNow.AddMinutes(28), DateTime.UtcNow.AddMinutes(31));

            var near = Upload();
            SetLock(_alice, near, DateTime.UtcNow.AddMinutes(2));
            OpenFromBox(near);
            Assert.True(AddInFixture.WaitFor(() => ExpiresAt(near) > DateTime.UtcNow.AddMinutes(25)), "near-expiry lock not renewed");

            var bobs = Upload();
            SetLock(_bob, bobs, DateTime.UtcNow.AddMinutes(10));
            var bobsExpiry = ExpiresAt(bobs);
            var decided = LogCount("File is locked and the lock is not near expiry");
            OpenFromBox(bobs);
            Assert.True(ShowsLocked(LockedTooltip(Bob)), "Bob's lock not shown");
            Assert.True(AddInFixture.WaitFor(() => LogCount("File is locked and the lock is not near expiry") > decided));
            Assert.Equal(Bob, LockedBy(bobs));
            Assert.Equal(bobsExpiry, ExpiresAt(bobs));
        }

        [Fact]
        public void ClosingUnlocksTheAutoLockAndCancellingTheUnlockingWindowKeepsThePresentationOpenAndLocked()
        {
            var quick = OpenFromBox(Upload());
            Assert.True(ShowsLocked(AutoLocked));
            Assert.True(Close(), "close cancelled");
            Assert.True(AddInFixture.WaitFor(() => Lock(quick) == null), "not unlocked on close");

            var slow = OpenFromBox(Upload());
            var name = Name(slow);
            Assert.True(ShowsLocked(AutoLocked));
            var expires = ExpiresAt(slow);
            _fixture.Service.ApiDelay = 10000;
            var unlocking = _fixture.Answer("UnlockingMessageBox", "UnlockingExitWithoutUnlockingButton");
            Assert.False(Close(), "close not cancelled");
            _fixture.Service.ApiDelay = 0;

            Assert.Contains(string.Format(S("Unlocking"), name), unlocking.Result);
            Assert.EndsWith(Path.Combine(slow, name), _fixture.Window.Application.ActivePresentation.FullName);
            Assert.True(AddInFixture.WaitFor(() => LockedBy(slow) == Alice && ExpiresAt(slow) > expires), "not locked again");
        }

        [Fact]
        public void AnotherUsersLockAndUnlockReachTheRibbonThroughTheEventsLongPoll()
        {
            var id = OpenFromBox(Upload());
            var path = _fixture.Window.Application.ActivePresentation.FullName;
            Assert.True(ShowsLocked(AutoLocked));
            _fixture.Click("LockUnlock");
            Assert.True(ShowsUnlocked());
            Assert.True(AddInFixture.WaitFor(SubscribedSinceLastEvent), "not subscribed");

            SetLock(_bob, id, null);
            Assert.True(ShowsLocked(LockedTooltip(Bob)), "Bob's lock did not reach the ribbon");
            Assert.True(AddInFixture.WaitFor(SubscribedSinceLastEvent), "not subscribed after Bob's lock");
            Put(_bob, id, "null");
            Assert.True(ShowsUnlocked(), "Bob's unlock did not reach the ribbon");

            // the long-poll fails: the add-in subscribes again
            var failed = FailNextLongPoll();
            Assert.True(AddInFixture.WaitFor(() => SubscribedSince(failed)), "not subscribed after the long-poll failed");
            SetLock(_bob, id, null);
            Assert.True(ShowsLocked(LockedTooltip(Bob)), "Bob's lock did not reach the ribbon after the long-poll failed");
            Assert.True(AddInFixture.WaitFor(SubscribedSinceLastEvent), "not subscribed after Bob's second lock");
            Put(_bob, id, "null");
            Assert.True(ShowsUnlocked());

            Assert.True(AddInFixture.WaitFor(LongPollPending));
            _fixture.Window.OpenPresentation(_fixture.Presentation);
            Assert.True(AddInFixture.WaitFor(() => !LongPollPending()), "long-poll kept on a non-Box document");
            _fixture.Window.OpenPresentation(path);
            Assert.True(AddInFixture.WaitFor(LongPollPending), "not subscribed again");
            _fixture.Click("SignOut");
            Assert.True(AddInFixture.WaitFor(() => !LongPollPending()), "long-poll kept when signed out");
        }

        [Fact]
        public void LockRefusedFileGoneAndSignedOutShowTheirMessages()
        {
            var id = OpenFromBox(Upload());
            Assert.True(ShowsLocked(AutoLocked));
            _fixture.Click("LockUnlock");
            Assert.True(ShowsUnlocked());

            // Bob locks it over a slow service: the click comes before the add-in hears of his lock
            _fixture.Service.ApiDelay = 6000;
            SetLock(_bob, id, null);
            var forbidden = _fixture.Answer("BoxMessageBox", "OkButton");
            _fixture.Click("LockUnlock");
            _fixture.Service.ApiDelay = 0;
            Assert.Contains(string.Format(S("ErrorLockUnlockForbidden"), S("LockActionName")), forbidden.Result);
            Assert.True(ShowsLocked(LockedTooltip(Bob)));

            Assert.True(AddInFixture.WaitFor(SubscribedSinceLastEvent), "not subscribed after Bob's lock");
            Put(_bob, id, "null");
            Assert.True(ShowsUnlocked());
            _fixture.Api(_alice, HttpMethod.Delete, "2.0/files/" + id);
            var notFound = _fixture.Answer("BoxMessageBox", "OkButton");
            _fixture.Click("LockUnlock");
            Assert.Contains(string.Format(S("ErrorLockUnlockNotFound"), S("LockActionName")), notFound.Result);

            // signed out at the service: the events subscription fails and is retried, Lock signs out
            RevokeTokens(Alice);
            var failures = LogCount("ERROR EventsManager");
            Upload(_fixture.Service.SignIn(Alice));
            Assert.True(AddInFixture.WaitFor(() => LogCount("ERROR EventsManager") > failures), "subscription did not fail");
            var firstFailure = DateTime.Now;
            Assert.True(AddInFixture.WaitFor(() => LogCount("ERROR EventsManager") >= failures + 3), "failing subscription not retried");
            Assert.True(DateTime.Now - firstFailure > TimeSpan.FromSeconds(2), "failing subscription retried without waiting a second, then two");
            var signIn = _fixture.Answer("BoxMessageBox", "OkButton");
            _fixture.Click("LockUnlock");
            Assert.Contains(string.Format(S("ErrorLockUnlockSignIn"), S("LockActionName")), signIn.Result);
            Assert.True(AddInFixture.WaitFor(() => _fixture.Item("SignIn").Shown), "not signed out");
        }

        #region Helpers

        private static string S(string key) => AddInFixture.Strings.GetString(key);

        private static string AutoLocked => S("RibbonLockedAutoLockedTooltip");

        private string LockedTooltip(string login)
        {
            var account = _fixture.Service.Accounts.Users.First(u => u.Login == login);
            return string.Format(S("RibbonLockedTooltip"), account.Name, account.Login);
        }

        private bool ShowsUnlocked() => Shows(S("RibbonUnlockedLabel"), S("RibbonUnlockedTooltip"));

        private bool ShowsLocked(string tooltip) => Shows(S("RibbonLockedLabel"), tooltip);

        /// <summary>Waits until the LockUnlock button as rendered (no forced refresh) shows this label and tooltip.</summary>
        private bool Shows(string label, string tooltip)
        {
            return AddInFixture.WaitFor(() =>
            {
                var button = _fixture.Window.GetItem("LockUnlock");
                return button != null && button.Shown && button.Label == label && button.Screentip == tooltip && button.Image != null;
            });
        }

        /// <summary>Uploads a new presentation with a unique name into Alice's root; returns its id.</summary>
        private string Upload(string token = null)
        {
            var name = "Lock-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pptx";
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + (token ?? _alice));
                content.Add(new StringContent("{\"name\":\"" + name + "\",\"parent\":{\"id\":\"0\"}}"), "attributes");
                content.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("slides of " + name)), "file", name);
                var answer = client.PostAsync(_fixture.Service.BaseUrl + "api/2.0/files/content", content).Result;
                Assert.True(answer.IsSuccessStatusCode, "upload failed");
                return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["entries"][0]["id"];
            }
        }

        /// <summary>
        /// Opens the file (in Alice's root) through Open from Box and the file picker; returns its id. Opens it again when it
        /// came up untracked: the picker's settings save reloads the local recents on the watcher's thread, which can drop
        /// the entry the download just added (a race of Open from Box, reported).
        /// </summary>
        private string OpenFromBox(string id)
        {
            var name = Name(id);
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var picked = Pick(name);
                _fixture.Click("OpenFromBox");
                Assert.True(picked.Result == null, picked.Result);
                Assert.True(AddInFixture.WaitFor(() => ActivePath()?.EndsWith(Path.Combine(id, name)) == true), name + " not opened");
                if (AddInFixture.WaitFor(() => _fixture.Item("LockUnlock").Visible, 10000))
                {
                    return id;
                }
                Close();
            }
            throw new Xunit.Sdk.XunitException(name + " opened but not tracked as a Box file");
        }

        /// <summary>
        /// Selects the file in the open picker and clicks Open until the picker closes, going home while the file is not listed or
        /// not kept selected; else cancels. Ends with null or what went wrong. The picker's first listing may be filled on the
        /// fetch's thread while the picker is being shown (its controls had no handle to invoke on yet): Mono then keeps no
        /// selection, or the list changes while it is read here.
        /// </summary>
        private Task<string> Pick(string name)
        {
            return Task.Run(() =>
            {
                var home = DateTime.MinValue;
                Form picker = null;
                Exception error = null;
                for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(100))
                {
                    picker = picker ?? AddInFixture.OpenForm("FilePickerOpenForm");
                    if (picker != null && !picker.Visible)
                    {
                        return null;
                    }
                    try
                    {
                        picker?.Invoke(new Action(() =>
                        {
                            if (!picker.Visible)
                            {
                                return; // closed by the last Open
                            }
                            var list = (ListView)picker.Controls.Find("ItemListView", true)[0];
                            var item = list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name);
                            if (item != null)
                            {
                                item.Selected = true;
                            }
                            if (item != null && list.SelectedItems.Count == 1 && list.SelectedItems[0] == item)
                            {
                                PerformClick(picker, "openButton");
                            }
                            else if (DateTime.Now > home.AddSeconds(3))
                            {
                                home = DateTime.Now;
                                PerformClick(picker, "HomeButton");
                            }
                        }));
                    }
                    catch (Exception e)
                    {
                        error = e; // read while the fetch's thread filled it: try again
                    }
                }
                picker?.Invoke(new Action(() => PerformClick(picker, "cancelButton")));
                return name + " not picked in the file picker" + (error == null ? "" : ": " + error.Message);
            });
        }

        private static void PerformClick(Form form, string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

        private string ActivePath()
        {
            try
            {
                return _fixture.Window.Application.ActivePresentation.FullName;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }

        private bool Close() => _fixture.Bounded(_fixture.Window.ClosePresentation, "Closing");

        private string Name(string id) => (string)JObject.Parse(_fixture.Api(_alice, HttpMethod.Get, "2.0/files/" + id))["name"];

        private JObject Lock(string id) => JObject.Parse(_fixture.Api(_alice, HttpMethod.Get, "2.0/files/" + id))["lock"] as JObject;

        private string LockedBy(string id) => (string)Lock(id)?["created_by"]?["login"];

        private DateTime? ExpiresAt(string id)
        {
            var value = Lock(id)?["expires_at"];
            return value == null || value.Type == JTokenType.Null ? (DateTime?)null : value.ToObject<DateTime>().ToUniversalTime();
        }

        private void SetLock(string token, string id, DateTime? expires)
        {
            var at = expires.HasValue ? "\"" + expires.Value.ToString("yyyy-MM-dd'T'HH:mm:ss") + "+00:00\"" : "null";
            Put(token, id, "{\"type\":\"lock\",\"expires_at\":" + at + ",\"is_download_prevented\":false}");
        }

        private void Put(string token, string id, string lockJson) => _fixture.Api(token, HttpMethod.Put, "2.0/files/" + id, "{\"lock\":" + lockJson + "}");

        /// <summary>True while the add-in holds a long-poll request open on the service's long-poll port.</summary>
        private bool LongPollPending()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Any(c => c.RemoteEndPoint.Port == _fixture.Service.LongPollPort && c.State == TcpState.Established);
        }

        /// <summary>
        /// Makes the add-in's long-poll fail: the service's long-poll listener is closed (which answers the waiting poll) and
        /// opened again, answering the next poll with a server error and later ones as before. Returns when that poll failed.
        /// </summary>
        private DateTime FailNextLongPoll()
        {
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var service = _fixture.Service;
            var poll = typeof(BoxService.BoxServer).GetField("poll", flags);
            var handlePoll = (Action<System.Net.HttpListenerContext>)Delegate.CreateDelegate(typeof(Action<System.Net.HttpListenerContext>), service, typeof(BoxService.BoxServer).GetMethod("HandlePoll", flags));
            int polls = 0;
            var failedAt = DateTime.MaxValue;
            Action<System.Net.HttpListenerContext> failingOnce = context =>
            {
                if (Interlocked.Increment(ref polls) > 1)
                {
                    handlePoll(context);
                    return;
                }
                failedAt = DateTime.UtcNow;
                throw new InvalidOperationException("the long-poll server failed");
            };
            ((System.Net.HttpListener)poll.GetValue(service)).Close();
            poll.SetValue(service, typeof(BoxService.BoxServer).GetMethod("Listen", flags).Invoke(service, new object[] { service.LongPollPort, failingOnce }));
            Assert.True(AddInFixture.WaitFor(() => failedAt != DateTime.MaxValue), "no long-poll came");
            return failedAt;
        }

        private int LogCount(string text)
        {
            using (var log = new StreamReader(new FileStream(Path.Combine(_fixture.Folder, "box.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return log.ReadToEnd().Split(new[] { text }, StringSplitOptions.None).Length - 1;
            }
        }

        /// <summary>
        /// True once the add-in has subscribed to events again (a channel opened at the service) since the latest event that
        /// touches Alice: a change after that reaches its long-poll. A connection to the long-poll port is no sign of it, as the
        /// one that event answered is kept alive.
        /// </summary>
        private bool SubscribedSinceLastEvent()
        {
            var alice = UserId(Alice);
            return SubscribedSince(State().Events.Where(e => e.UserId == alice || e.OwnerId == alice).Max(e => e.CreatedAt));
        }

        /// <summary>True once the add-in has opened a channel at the service (subscribed to events) after that time (UTC).</summary>
        private bool SubscribedSince(DateTime time) => State().Channels.Any(c => c.UserId == UserId(Alice) && c.CreatedAt > time);

        private string UserId(string login) => _fixture.Service.Accounts.Users.First(u => u.Login == login).Id;

        /// <summary>The service's saved state.</summary>
        private BoxService.BoxState State()
        {
            BoxService.BoxState state = null;
            Assert.True(AddInFixture.WaitFor(() =>
            {
                try
                {
                    state = BoxService.BoxState.Load(Path.Combine(_fixture.Service.DataFolder, "state.json"));
                    return state.Items.Count > 0; // else read while the service replaced the file
                }
                catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException)
                {
                    return false; // the service was saving it
                }
            }));
            return state;
        }

        /// <summary>Revokes at the service every live token of the user (as the user does on the web), the add-in's included.</summary>
        private void RevokeTokens(string login)
        {
            var user = UserId(login);
            var state = State();
            using (var client = new HttpClient())
            {
                foreach (var token in state.Tokens.Where(t => t.UserId == user && !t.Revoked))
                {
                    var form = new StringContent("token=" + token.Access, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                    client.PostAsync(_fixture.Service.BaseUrl + "oauth2/revoke", form).Result.Dispose();
                }
            }
        }

        #endregion
    }
}
