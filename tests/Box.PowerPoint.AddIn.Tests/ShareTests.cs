/*
 * Drives the add-in's share window and backstage share tab end to end against a test service. Each
 * test opens a presentation through the ribbon, changes its shared link through the UI, and checks
 * the result by reading the file back from the service as its owner. Window actions are posted to
 * the form's own thread with BeginInvoke so a modal dialog can open without blocking the test.
 * Reads go through Get, which fails instead of hanging when that thread is blocked. _click holds
 * the task that pressed Share, because that click returns only once the share window closes.
 * Dispose closes leftover dialogs and the backstage so the next test in the shared collection
 * starts clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>Issue 8: sharing a link from the share window (ribbon Share) and from the backstage share tab.</summary>
    [Collection("AddIn")]
    public sealed class ShareTests : IDisposable
    {
        private const string Alice = "alice@example.com", Carol = "carol@example.net";
        /// <summary>
        /// Localized labels of the access choices in combo order: index 0 is open, 1 company, 2
        /// collaborators and 3 removes the link. Tests compare these with the combo items and
        /// choose by index.
        /// </summary>
        private static readonly string[] Levels = new[] { "OpenAccessLabel", "CompanyAccessLabel", "CollaboratorsAccessLabel", "RemoveLinkLabel" }.Select(AddInFixture.Strings.GetString).ToArray();
        private readonly AddInFixture _fixture;
        /// <summary>
        /// Task of the Share ribbon click, which blocks until the share window closes. ShareWindow
        /// sets it, and tests wait on it to prove the window went away.
        /// </summary>
        private Task _click;

        public ShareTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ShareWindowShowsAndChangesTheLink()
        {
            // A new file owned by the default user gets an open link through the API, so the
            // window must start at index 0.
            var id = TrackedBoxFile(Alice);
            var url = (string)Link(id, "{\"access\":\"open\"}")["url"];
            var form = ShareWindow(url);
            Assert.Equal(Levels, Items(form));
            Assert.Equal(0, Get(form, () => Access(form).SelectedIndex));

            // Copy runs on the form thread, and the clipboard is then read on that same thread
            // through Get.
            Press(form, "CopyLinkButton");
            Assert.Equal(url, Get(form, Clipboard.GetText));

            var download = (CheckBox)Find(form, "AllowDownloadingCheckBox");
            // The download option stays hidden until Advanced is clicked, and it starts checked
            // for an open link.
            Assert.False(Shows(form, "AllowDownloadingCheckBox"));
            ClickLink(form, "AdvancedLink");
            Assert.True(Get(form, () => download.Visible && download.Checked));
            // Unchecking sends the change to the service without waiting, hence polling Link
            // instead of asserting once.
            Do(form, () => download.Checked = false);
            Until(() => (bool)Link(id)["permissions"]["can_download"] == false);

            var date = DateTime.Today.AddDays(3);
            // The date dialog's answer must be armed before the link is clicked, because the click
            // opens that dialog modally. picker.Result waits until it has been answered.
            var picker = PickDate(date);
            ClickLink(form, "SetExpirationLink");
            Assert.NotNull(picker.Result);
            // Expiry compares the local date of unshared_at, for example today plus 3 days. The
            // label must show that same date through the localized template.
            Until(() => Expiry(id) == date && Text(form, "ExpiryLabel") == string.Format(AddInFixture.Strings.GetString("YourLinkExpiresLabel"), date.ToShortDateString()));

            // a past date is not sent (ShowDatePicker keeps only future dates): the link keeps its expiry
            picker = PickDate(DateTime.Today.AddDays(-1));
            ClickLink(form, "EditExpiryLink");
            Assert.NotNull(picker.Result);
            Until(() => Shows(form, "EditExpiryLink"));
            Assert.Equal(date, Expiry(id));
            ClickLink(form, "RemoveExpiryLink");
            Until(() => Expiry(id) == null && Shows(form, "SetExpirationLink"));

            // Index 2 selects collaborators access.
            Choose(form, 2);
            Until(() => (string)Link(id)["access"] == "collaborators");

            // Answering No to the removal warning must put the combo back on index 2 and leave the
            // same URL at the service.
            var warning = _fixture.Answer("BoxMessageBox", "MessageBoxNo");
            Choose(form, 3);
            Assert.Contains(AddInFixture.Strings.GetString("ShareLinkRemovalWarning"), warning.Result);
            Until(() => Get(form, () => Access(form).SelectedIndex) == 2);
            Assert.Equal(url, (string)Link(id)["url"]);
            // Answering Yes deletes the link, after which the window offers EnableSharingLink.
            warning = _fixture.Answer("BoxMessageBox", "MessageBoxYes");
            Choose(form, 3);
            Assert.NotNull(warning.Result);
            Until(() => Link(id) == null && Shows(form, "EnableSharingLink"));

            // Enabling again creates a new link with this user's default access, company, and the
            // URL label follows the new link.
            ClickLink(form, "EnableSharingLink");
            Until(() => Link(id) != null && Text(form, "LinkUrl") == (string)Link(id)["url"]);
            Assert.Equal("company", (string)Link(id)["access"]);
            CloseShareWindow(form);
        }

        [Fact]
        public void BackstageShareTabShowsAndChangesTheLink()
        {
            var id = TrackedBoxFile(Alice);
            var url = (string)Link(id, "{\"access\":\"open\"}")["url"];
            // Unlike the share window, the backstage checks assert right after each click and
            // selection, without polling.
            _fixture.Window.ShowBackstage("BoxShareBackstageTab");
            Until(() => _fixture.Item("BsSharedLink").Label == url);
            Assert.Equal(Levels, _fixture.Item("BsAccessLevel").ItemLabels);
            Assert.Equal(0, _fixture.Item("BsAccessLevel").SelectedIndex);

            _fixture.Click("BsCopyLink");
            Assert.True(_fixture.Item("BsCopiedToClipboard").Shown);
            Assert.Equal(url, _fixture.Window.Invoke(new Func<string>(Clipboard.GetText)));
            // The copied notice hides itself after a delay, so this wait is allowed up to 5
            // seconds.
            Until(() => !_fixture.Item("BsCopiedToClipboard").Shown, 5000);

            // Index 1 selects company access.
            _fixture.Window.SelectItem("BsAccessLevel", 1);
            Assert.Equal("company", (string)Link(id)["access"]);

            _fixture.Click("BsShowAdvanced");
            Assert.True(_fixture.Item("BsCanDownload").Shown && _fixture.Item("BsCanDownload").Pressed);
            // The download toggle starts pressed, so one click turns downloading off.
            _fixture.Click("BsCanDownload");
            Assert.False((bool)Link(id)["permissions"]["can_download"]);

            var date = DateTime.Today.AddDays(2);
            var picker = PickDate(date);
            _fixture.Click("BsSetExpiry");
            Assert.NotNull(picker.Result);
            Assert.Equal(date, Expiry(id));
            Assert.Equal(string.Format(AddInFixture.Strings.GetString("YourLinkExpiresLabel"), date.ToShortDateString()), _fixture.Item("BsLinkExpires").Label);
            _fixture.Click("BsRemoveExpiry");
            Assert.Null(Expiry(id));
            Assert.True(_fixture.Item("BsSetExpiry").Shown);

            // Email (mailto:) and open hand a URL to the shell, which this Mono cannot do: Process.Start throws in the callback.
            _fixture.Click("BsEmailLink");
            // LastError is null-coalesced to an empty string, so a missing error fails the
            // Contains assertion instead of throwing.
            Assert.Contains("EmailShareLink", _fixture.Window.LastError?.ToString() ?? "");
            _fixture.Click("BsSharedLink");
            Assert.Contains("SharedLinkClick", _fixture.Window.LastError?.ToString() ?? "");

            var warning = _fixture.Answer("BoxMessageBox", "MessageBoxYes");
            // The selection waits on the modal removal warning, which was answered Yes above.
            // Bounded wraps the call with the given description.
            _fixture.Bounded(() => _fixture.Window.SelectItem("BsAccessLevel", 3), "Choosing no shared link");
            Assert.NotNull(warning.Result);
            Assert.Null(Link(id));
            // Creating the link again uses the default company access, and the backstage shows the
            // new URL.
            _fixture.Click("BsCreateSharedLink");
            Assert.Equal("company", (string)Link(id)["access"]);
            Assert.Equal((string)Link(id)["url"], _fixture.Item("BsSharedLink").Label);
        }

        [Fact]
        public void SharingADocumentNotOnBoxSavesItThenCreatesTheLink()
        {
            _fixture.SignIn(Carol);
            // The presentation is written only to the local folder, so it has no service id yet.
            // The share window is therefore opened without waiting for a link.
            var path = Path.Combine(_fixture.Folder, NewName());
            File.WriteAllText(path, "slides");
            _fixture.Window.OpenPresentation(path);
            var form = ShareWindow(null);
            // The save dialog is answered on a separate task because EnableSharingLink opens it
            // modally on the form thread. The task waits until the path combo is filled before
            // pressing Save.
            var save = Task.Run(() =>
            {
                var picker = WaitForm("FilePickerSaveForm");
                Until(() => Get(picker, () => ((ComboBox)Find(picker, "pathComboBox")).Items.Count > 0));
                Press(picker, "saveButton");
            });
            ClickLink(form, "EnableSharingLink");
            save.Wait();
            string id = null;
            // The new file's id is found by searching the service for its name as the signed-in
            // user, retried until the search returns it.
            Until(() => (id = (string)JObject.Parse(_fixture.Api(_fixture.Service.SignIn(Carol), HttpMethod.Get, "2.0/search?query=" + Path.GetFileName(path)))["entries"].FirstOrDefault()?["id"]) != null);
            Until(() => Link(id, null, Carol) != null && Text(form, "LinkUrl") == (string)Link(id, null, Carol)["url"]);
            // Carol has no enterprise: the service's default access is open, and the levels offer no company
            Assert.Equal("open", (string)Link(id, null, Carol)["access"]);
            // Without a company level the combo holds three items: open, collaborators and remove.
            Assert.Equal(new[] { Levels[0], Levels[2], Levels[3] }, Items(form));
            CloseShareWindow(form);
        }

        [Fact]
        public void ShareErrorsShowTheirMessagesAndA401SignsOut()
        {
            var id = TrackedBoxFile(Alice);
            var form = ShareWindow((string)Link(id, "{}")["url"]);
            Until(() => _fixture.Item("LockUnlock").Label == AddInFixture.Strings.GetString("RibbonLockedLabel")); // opening locks the file: that ends first
            // The environment value is saved so that finally restores it even if the assertion
            // fails. The changed value makes the next request fail with a connection error.
            var serviceUrl = Environment.GetEnvironmentVariable("BOX_SERVICE_URL");
            try
            {
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", "http://127.0.0.1:9/");
                var message = _fixture.Answer("BoxMessageBox", "OkButton");
                Choose(form, 0);
                Assert.Contains(AddInFixture.Strings.GetString("ErrorConnection"), message.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", serviceUrl);
            }
            // The failed change left the link as the empty change created it, with the default
            // company access.
            Assert.Equal("company", (string)Link(id)["access"]);

            // the session is revoked at the service: the next change gets 401, the add-in signs out and the window closes
            var session = ServiceLocator.Instance.GetService<IDataStoreService>().AuthSession;
            // The refresh token is revoked through the API, which ends the add-in's session at the
            // service.
            _fixture.Api(session.AccessToken, HttpMethod.Post, "oauth2/revoke", "token=" + session.RefreshToken);
            Choose(form, 2);
            // The Share click returns only when the window closes, so finishing within 20 seconds
            // shows that the sign-out closed it.
            Assert.True(_click.Wait(20000), "the share window stayed open");
            Assert.False(_fixture.SignedIn);
        }

        [Fact]
        public void ChangingTheLinkOfAnotherUsersFileIsForbidden()
        {
            // The file is owned by another user and opened by the default user, who can read it
            // but not change its link.
            var id = TrackedBoxFile("bob@example.com", Alice);
            var form = ShareWindow((string)Link(id, "{}")["url"]);
            var message = _fixture.Answer("BoxMessageBox", "OkButton");
            Choose(form, 0);
            Assert.Contains(AddInFixture.Strings.GetString("SharedLinkForbidden"), message.Result);
            Assert.Equal("company", (string)Link(id)["access"]);
            CloseShareWindow(form);
        }

        /// <summary>Closes what a failed test left open (dialogs, newest first; the backstage), unless the window's thread is blocked.</summary>
        public void Dispose()
        {
            // A no-op posted to the window thread tests whether that thread still processes
            // messages. If it does not answer within 20 seconds, closing forms would only queue
            // more work, so cleanup is skipped.
            if (!_fixture.Window.BeginInvoke((Action)(() => { })).AsyncWaitHandle.WaitOne(20000))
            {
                return;
            }
            Form open;
            // Closes at most five forms, newest first because OpenForm takes the last match, and
            // waits for each one to hide before looking again.
            for (var i = 0; i < 5 && (open = OpenForm(f => f != _fixture.Window)) != null; i++)
            {
                open.BeginInvoke((Action)open.Close);
                AddInFixture.WaitFor(() => !open.Visible, 5000);
            }
            _fixture.Window.HideBackstage();
        }

        /// <summary>Uploads a file as its owner and opens it as the user from the recent files (downloading it puts another's file there); returns its id.</summary>
        private string TrackedBoxFile(string login, string owner = null)
        {
            // The upload is a multipart POST whose attributes part names the file in the root
            // folder, followed by the content part. The first entry of the response gives the id.
            var name = NewName();
            string id;
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _fixture.Service.SignIn(owner ?? login));
                content.Add(new StringContent("{\"name\":\"" + name + "\",\"parent\":{\"id\":\"0\"}}"), "attributes");
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("slides of " + name)), "file", name);
                id = (string)JObject.Parse(client.PostAsync(_fixture.Service.BaseUrl + "api/2.0/files/content", content).Result.Content.ReadAsStringAsync().Result)["entries"][0]["id"];
            }
            // For another owner's file, the user downloads it once through the API, which puts the
            // file in that user's recent files.
            if (owner != null)
            {
                _fixture.Api(_fixture.Service.SignIn(login), HttpMethod.Get, "2.0/files/" + id + "/content");
            }
            _fixture.SignIn(login);
            // Showing the backstage makes the add-in fetch the recent files, which fills the
            // RecentFile items.
            _fixture.Window.ShowBackstage();
            _fixture.Window.HideBackstage();
            string recent = null;
            // Scans the first ten recent slots for the uploaded name, retrying until one matches.
            Until(() => (recent = Enumerable.Range(0, 10).Select(i => "RecentFile_" + i).FirstOrDefault(r => _fixture.Item(r).Label == name)) != null);
            _fixture.Click("RecentFiles");
            _fixture.Click(recent);
            // Opening is done once the presentation is active and the ribbon offers ViewOnBox for
            // it.
            Until(() => _fixture.Window.Application.ActivePresentation.Name == name && _fixture.Item("ViewOnBox").Shown);
            return id;
        }

        /// <summary>Opens the share window with Share; waits for the link, when given.</summary>
        private Form ShareWindow(string url)
        {
            // The click runs on a pool task because it returns only after the window closes.
            _click = Task.Run(() => _fixture.Click("ShareFromBox"));
            var form = WaitForm("ShareForm");
            // With a null url, the window is returned as soon as it appears.
            Until(() => url == null || Text(form, "LinkUrl") == url);
            return form;
        }

        private void CloseShareWindow(Form form)
        {
            Press(form, "CloseButton");
            // The 20 second limit turns a window that stays open into a failure instead of a hang.
            Assert.True(_click.Wait(20000), "the share window did not close");
        }

        private Task<string> PickDate(DateTime date) =>
            _fixture.Answer("BoxDatePicker", "OkButton", f => ((DateTimePicker)Find(f, "DatePicker")).Value = date);

        /// <summary>The file's shared link at the service (as its owner), after an optional change; null if none.</summary>
        private JToken Link(string id, string change = null, string owner = Alice)
        {
            // Always signs in as the owner. A change is sent as a PUT of shared_link with the raw
            // JSON given; for example, {} creates a link with the default access.
            var token = _fixture.Service.SignIn(owner);
            var file = change == null
                ? _fixture.Api(token, HttpMethod.Get, "2.0/files/" + id)
                : _fixture.Api(token, HttpMethod.Put, "2.0/files/" + id, "{\"shared_link\":" + change + "}");
            var link = JObject.Parse(file)["shared_link"];
            // A JSON null shared_link becomes a C# null, so callers can test for a missing link.
            return link.Type == JTokenType.Null ? null : link;
        }

        /// <summary>
        /// unshared_at is converted to a local calendar date, so comparing it with DateTime.Today
        /// plus some days ignores the time part. A link without unshared_at gives null.
        /// </summary>
        private DateTime? Expiry(string id) => ((DateTime?)Link(id)["unshared_at"])?.ToLocalTime().Date;

        /// <summary>
        /// Eight hex characters of a GUID keep names unique across runs, for example
        /// Share-1a2b3c4d.pptx.
        /// </summary>
        private static string NewName() => "Share-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pptx";

        /// <summary>
        /// Polls up to 20 seconds by default. CallerLineNumber puts the caller's position into the
        /// message, so a timeout shows which wait failed.
        /// </summary>
        private static void Until(Func<bool> condition, int timeoutMs = 20000, [CallerLineNumber] int line = 0) =>
            Assert.True(AddInFixture.WaitFor(condition, timeoutMs), "condition at line " + line);

        private static Form OpenForm(Func<Form, bool> match)
        {
            try
            {
                // LastOrDefault picks the most recently opened matching form. Only visible forms
                // with a handle count, so that BeginInvoke on the result can run.
                return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.IsHandleCreated && match(f));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static Form WaitForm(string name)
        {
            Form form = null;
            Until(() => (form = OpenForm(f => f.Name == name)) != null);
            return form;
        }

        /// <summary>
        /// Searches all nested controls. First throws when the name is absent, which fails the test
        /// at once.
        /// </summary>
        private static Control Find(Form form, string name) => form.Controls.Find(name, true).First();

        private static ComboBox Access(Form form) => (ComboBox)Find(form, "AccessLevelComboBox");

        private static string[] Items(Form form) => Get(form, () => Access(form).Items.Cast<string>().ToArray());

        /// <summary>Reads on the form's thread; fails when that thread is blocked.</summary>
        private static T Get<T>(Form form, Func<T> read)
        {
            // BeginInvoke with a bounded wait, unlike Invoke, turns a blocked window thread into a
            // failure after 20 seconds.
            var call = form.BeginInvoke(read);
            Assert.True(call.AsyncWaitHandle.WaitOne(20000), "the window's thread is blocked");
            return (T)form.EndInvoke(call);
        }

        private static string Text(Form form, string name) => Get(form, () => Find(form, name).Text);

        private static bool Shows(Form form, string name) => Get(form, () => Find(form, name).Visible);

        /// <summary>Runs on the form's thread without waiting (it may open a dialog).</summary>
        private static void Do(Form form, Action action) => form.BeginInvoke(action);

        /// <summary>
        /// PerformClick runs on the form thread, and Do returns before any dialog the click opens
        /// is closed.
        /// </summary>
        private static void Press(Form form, string button) => Do(form, () => ((Button)Find(form, button)).PerformClick());

        /// <summary>
        /// Setting SelectedIndex raises the combo's change event just as a user's choice would.
        /// </summary>
        private static void Choose(Form form, int index) => Do(form, () => Access(form).SelectedIndex = index);

        private static void ClickLink(Form form, string name)
        {
            var link = (LinkLabel)Find(form, name);
            // OnLinkClicked is protected, so it is called through reflection. This raises the
            // LinkClicked event as a real click would, with the label's first link as the
            // argument.
            var onClicked = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            Do(form, () => onClicked.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
        }
    }
}
