/*
 * Checks signing in and out of the add-in against the test service. It covers the ribbon state
 * after each step, the session file with its encrypted tokens, and the per-user settings and
 * recents. It also covers how the add-in reacts to a 401, a bad sign-in redirect, unreadable
 * settings and session changes written by another add-in. User folders are found from the
 * service's account list. Session files are read and written with the same XML serializer,
 * cryptographer and named settings mutex the add-ins use, so the tests can both inspect and forge
 * the shared state. SignInRedirectedTo drives the sign-in browser from a background task while the
 * ribbon click waits on the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Models;
using Box.Backstage.Utils;
using Box.Cryptography;
using Box.FileSharing;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    [Collection("AddIn")]
    public class SignInTests
    {
        private readonly AddInFixture _fixture;

        public SignInTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void SignInShowsTheUserOnTheRibbonAndStoresTheSession()
        {
            _fixture.SignIn("bob@example.com");

            Assert.Contains("Bob Keller", _fixture.Item("UserName").Label);
            Assert.True(_fixture.Item("OpenFromBox").Shown);
            Assert.True(_fixture.Item("ShareFromBox").Shown);
            // The decrypted token must not appear in the session file, which shows it is stored
            // encrypted, yet the service must accept it for the signed-in user.
            var token = StoredToken("bob@example.com");
            Assert.DoesNotContain(token, File.ReadAllText(SessionFile("bob@example.com")));
            Assert.Contains("\"login\":\"bob@example.com\"", _fixture.Api(token, HttpMethod.Get, "2.0/users/me"));
            Assert.Contains("<Login>bob@example.com</Login>", File.ReadAllText(Path.Combine(UserFolder("bob@example.com"), "settings.xml")));
        }

        /// <summary>A redirect with a wrong state or without a code shows the error; a code the service refuses signs no one in.</summary>
        [Fact]
        public void SignInWindowRefusesABadRedirect()
        {
            SignOut();
            // The service's web login is saved and restored in finally, so later tests sign in
            // normally.
            var webLogin = _fixture.Service.WebLogin;
            _fixture.Service.WebLogin = "nobody@example.com"; // the authorize page answers an error, so the window waits
            try
            {
                var error = AddInFixture.Strings.GetString("ErrorGenericLogin");
                // A wrong state and a missing code each show the generic login error.
                Assert.Contains(error, SignInRedirectedTo(state => "?code=x&state=wrong", 20000));
                Assert.Contains(error, SignInRedirectedTo(state => "?state=" + state, 20000));
                // A code the service refuses shows no message within 3 seconds, so the helper
                // returns null and no one is signed in.
                Assert.Null(SignInRedirectedTo(state => "?code=refused&state=" + state, 3000));
                Assert.False(_fixture.SignedIn);
            }
            finally
            {
                _fixture.Service.WebLogin = webLogin;
            }
        }

        [Fact]
        public void SignOutRevokesTheTokenAndRemovesSessionRecentsAndTempFiles()
        {
            _fixture.SignIn("carol@example.net");
            var token = StoredToken("carol@example.net");
            var folder = UserFolder("carol@example.net");
            // A download folder made under FilesFolder checks that sign-out deletes temporary
            // files.
            var download = Path.Combine(folder, "FilesFolder", "4711");
            Directory.CreateDirectory(download);
            File.WriteAllText(Path.Combine(download, "Deck.pptx"), "slides");

            _fixture.Click("SignOut");

            Assert.True(_fixture.Item("SignIn").Shown);
            Assert.False(_fixture.Item("OpenFromBox").Shown);
            Assert.Null(StoredToken("carol@example.net"));
            Assert.False(File.Exists(Path.Combine(folder, "pptRecents.xml")));
            Assert.False(Directory.Exists(download));
            // The service reports the old token as unauthorized, which shows that sign-out revoked
            // it.
            Assert.Contains("\"unauthorized\"", _fixture.Api(token, HttpMethod.Get, "2.0/users/me"));
        }

        [Fact]
        public void A401FromTheServiceSignsOut()
        {
            _fixture.SignIn("alice@example.com");
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("token", StoredToken("alice@example.com")) });
                // Revoking the stored token outside the add-in makes the add-in's next call fail
                // with 401.
                client.PostAsync(_fixture.Service.BaseUrl + "oauth2/revoke", form).Result.EnsureSuccessStatusCode();
            }

            _fixture.Window.ShowBackstage(); // its recents call gets the 401
            _fixture.Window.HideBackstage();

            Assert.True(AddInFixture.WaitFor(() => !_fixture.SignedIn), "still signed in after a 401");
            Assert.Null(StoredToken("alice@example.com"));
        }

        /// <summary>
        /// A known user whose settings file can be neither read nor made again: the sign-in ends signed out, its session stored
        /// empty, and the settings mutex free for the other add-ins.
        /// </summary>
        [Fact]
        public void SignInWithUnreadableSettingsStoresAnEmptySessionAndFreesTheSettings()
        {
            _fixture.SignIn("carol@example.net");
            // Signing in and out first leaves a known user folder. Replacing settings.xml with a
            // directory of the same name makes it neither readable nor creatable. Deleting the
            // session file shows whether the sign-in writes a new one.
            SignOut();
            var folder = UserFolder("carol@example.net");
            var settings = Path.Combine(folder, "settings.xml");
            File.Delete(settings);
            Directory.CreateDirectory(settings);
            File.Delete(SessionFile("carol@example.net"));
            var webLogin = _fixture.Service.WebLogin;
            try
            {
                _fixture.Service.WebLogin = "carol@example.net";
                _fixture.Click("SignIn");

                // Opening the named mutex from a pool thread and taking it within 5 seconds shows
                // the add-in released it. It is released again at once so the add-ins can go on
                // using it.
                var free = Task.Run(() =>
                {
                    using (var mutex = Mutex.OpenExisting("VelbeFenSettingsMutex"))
                    {
                        var taken = mutex.WaitOne(5000);
                        if (taken)
                        {
                            mutex.ReleaseMutex();
                        }
                        return taken;
                    }
                });
                Assert.True(free.Result, "the settings mutex is still held");
                Assert.False(_fixture.SignedIn);
                Assert.True(File.Exists(SessionFile("carol@example.net")), "no session stored");
                Assert.Null(StoredToken("carol@example.net"));
            }
            finally
            {
                _fixture.Service.WebLogin = webLogin;
                // Puts back a readable settings file for later tests.
                Directory.Delete(settings);
                ObjectXMLSerializer<UserSettings>.Save(new UserSettings { Login = "carol@example.net" }, settings, new[] { typeof(UserSettings) });
            }
        }

        /// <summary>Another Box add-in shares the data folder: its sign-out and sign-in reach this one.</summary>
        [Fact]
        public void SignOutAndSignInInAnotherAddInReachTheRibbonAndCloseTheShareWindow()
        {
            _fixture.SignIn("alice@example.com");
            var bob = UserFolder("bob@example.com"); // Bob has used the other add-in before
            Directory.CreateDirectory(bob);
            ObjectXMLSerializer<UserSettings>.Save(new UserSettings { Login = "bob@example.com" }, Path.Combine(bob, "settings.xml"), new[] { typeof(UserSettings) });
            // The Share click runs on a task because it returns only when the window closes.
            var share = Task.Run(() => _fixture.Click("ShareFromBox"));
            try
            {
                Assert.True(AddInFixture.WaitFor(() => AddInFixture.OpenForm("ShareForm") != null), "no share window");

                // Writing empty tokens to the current user's session acts as a sign-out in another
                // add-in. The share window must close and the ribbon must sign out.
                WriteSession(UserFolder("alice@example.com"), string.Empty, string.Empty);

                Assert.True(share.Wait(20000), "the share window stayed open");
                Assert.True(AddInFixture.WaitFor(() => !_fixture.SignedIn), "still signed in");
            }
            finally
            {
                var form = AddInFixture.OpenForm("ShareForm");
                // Closes the window if the test failed while it was still open, so the shared
                // fixture is not left blocked.
                form?.Invoke((Action)form.Close);
            }

            using (var cryptographer = new Cryptographer())
            {
                // Writing a fresh token, encrypted the same way, into another user's folder acts
                // as a sign-in there. The ribbon must switch to that login.
                WriteSession(bob, cryptographer.Encrypt(_fixture.Service.SignIn("bob@example.com")), cryptographer.Encrypt("refresh"));
            }

            Assert.True(AddInFixture.WaitFor(() => _fixture.SignedIn && _fixture.Item("UserLogin").Label == "bob@example.com"), "Bob's sign-in did not arrive");
        }

        /// <summary>
        /// Signs in with the sign-in window's browser sent to Box's redirect URL with the query made from the state the window
        /// asked for; returns the message shown (null when none is shown before the window closes).
        /// </summary>
        private string SignInRedirectedTo(Func<string, string> query, int messageTimeoutMs)
        {
            // The message answer is armed first, with its own timeout. The browser work runs on a
            // task because the SignIn click blocks while the window is open.
            var message = _fixture.Answer("BoxMessageBox", "OkButton", timeoutMs: messageTimeoutMs);
            var redirect = Task.Run(() =>
            {
                Form form = null;
                WebBrowser browser = null;
                Uri page = null;
                Assert.True(AddInFixture.WaitFor(() => (form = AddInFixture.OpenForm("V2AuthenticationForm")) != null), "no sign-in window");
                try
                {
                    form.Invoke((Action)(() =>
                    {
                        // reloading the authorize page shows its URL, with the state
                        browser = (WebBrowser)form.Controls.Find("authorizationPage", true).First();
                        browser.Navigated += (s, e) => page = e.Url;
                        browser.Refresh();
                    }));
                    Assert.True(AddInFixture.WaitFor(() => page != null), "the sign-in page did not load");
                    // The state is taken from the page query and given to the caller's builder.
                    // For example, state=abc gives either ?code=x&state=wrong or ?state=abc.
                    var state = Regex.Match(page.Query, "state=([^&]*)").Groups[1].Value;
                    form.Invoke((Action)(() => browser.Navigate("https://www.box.com/" + query(state))));
                }
                catch
                {
                    // On failure the window is closed first, so the SignIn click can return before
                    // the exception propagates.
                    form.Invoke((Action)form.Close);
                    throw;
                }
            });
            _fixture.Click("SignIn");
            // Wait rethrows any failure from the task, wrapped in an AggregateException.
            redirect.Wait();
            return message.Result;
        }

        private void SignOut()
        {
            // Skipping the click when already signed out keeps the helper usable at the start of
            // any test.
            if (_fixture.SignedIn)
            {
                _fixture.Click("SignOut");
            }
        }

        private string UserFolder(string login)
        {
            // User folders are keyed by the service's user id, found from the login. First throws
            // for an unknown login.
            var id = _fixture.Service.Accounts.Users.First(u => u.Login == login).Id;
            return Path.Combine(_fixture.Folder, "appdata", "Box\\Box for Office", id);
        }

        private string SessionFile(string login) => Path.Combine(UserFolder(login), "session.xml");

        /// <summary>
        /// Writes the session file as DataStoreService does (encrypted tokens; empty ones when signed out), holding the
        /// settings mutex the add-ins share while they read and write their files.
        /// </summary>
        private static void WriteSession(string userFolder, string accessToken, string refreshToken)
        {
            var session = new OAuthSession { AccessToken = accessToken, RefreshToken = refreshToken };
            using (var mutex = Mutex.OpenExisting("VelbeFenSettingsMutex"))
            {
                // Waiting without a timeout blocks until the other holders are done with the
                // files. The release sits in finally, so a failed save never leaves the mutex
                // held.
                mutex.WaitOne();
                try
                {
                    ObjectXMLSerializer<OAuthSession>.Save(session, Path.Combine(userFolder, "session.xml"), new[] { typeof(OAuthSession) });
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>The access token stored for the user (decrypted), or null when the session is empty.</summary>
        private string StoredToken(string login)
        {
            var session = ObjectXMLSerializer<OAuthSession>.Load(SessionFile(login), new[] { typeof(OAuthSession) });
            using (var cryptographer = new Cryptographer())
            {
                // An empty stored token means signed out and gives null; otherwise the stored
                // value is decrypted.
                return string.IsNullOrEmpty(session.AccessToken) ? null : cryptographer.Decrypt(session.AccessToken);
            }
        }
    }
}
