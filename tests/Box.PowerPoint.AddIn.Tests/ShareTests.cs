using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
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
        private const string Alice = "alice@example.com";
        private readonly AddInFixture _fixture;
        private static readonly ResourceManager Strings = new ResourceManager("Box.PowerPoint.AddIn.Localization.Resources", typeof(ThisAddIn).Assembly);
        private static readonly string[] Levels = { "OpenAccessLabel", "CompanyAccessLabel", "CollaboratorsAccessLabel", "RemoveLinkLabel" };
        private Task _click;

        public ShareTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ShareWindowShowsTheLinkChangesAccessCopiesRemovesAndEnablesIt()
        {
            var id = TrackedBoxFile(Alice);
            var url = (string)Link(id, "{\"access\":\"open\"}")["url"];
            var form = ShareWindow(url);
            var combo = (ComboBox)Find(form, "AccessLevelComboBox");
            Assert.Equal(Levels.Select(Strings.GetString), Get(form, () => combo.Items.Cast<string>().ToArray()));
            Assert.Equal(0, Get(form, () => combo.SelectedIndex));

            Do(form, () => combo.SelectedIndex = 2);
            Until(() => (string)Link(id)["access"] == "collaborators");

            Do(form, () => ((Button)Find(form, "CopyLinkButton")).PerformClick());
            Assert.Equal(url, Get(form, Clipboard.GetText));

            // Email hands a mailto: URL to the shell; Mono here has no handler for it, so Process.Start throws from EmailShareLink.
            var email = Record.Exception(() => Get(form, () => { ((Button)Find(form, "EmailLinkButton")).PerformClick(); return 0; }));
            Assert.Contains("EmailShareLink", email?.ToString() ?? "");

            var warning = _fixture.Answer("BoxMessageBox", "MessageBoxNo");
            Do(form, () => combo.SelectedIndex = 3);
            Assert.Contains(Strings.GetString("ShareLinkRemovalWarning"), warning.Result);
            Until(() => Get(form, () => combo.SelectedIndex) == 2);
            Assert.Equal(url, (string)Link(id)["url"]);

            warning = _fixture.Answer("BoxMessageBox", "MessageBoxYes");
            Do(form, () => combo.SelectedIndex = 3);
            Assert.NotNull(warning.Result);
            Until(() => Link(id) == null && Get(form, () => Find(form, "EnableSharingLink").Visible));

            ClickLink(form, "EnableSharingLink");
            Until(() => Link(id) != null && Get(form, () => Find(form, "LinkUrl").Text) == (string)Link(id)["url"]);
            Assert.Equal("company", (string)Link(id)["access"]);
            CloseShareWindow(form);
        }

        [Fact]
        public void ShareWindowAdvancedOptionsChangeDownloadAndExpiry()
        {
            var id = TrackedBoxFile(Alice);
            var form = ShareWindow((string)Link(id, "{\"access\":\"open\"}")["url"]);
            var download = (CheckBox)Find(form, "AllowDownloadingCheckBox");
            Assert.False(Get(form, () => download.Visible));

            ClickLink(form, "AdvancedLink");
            Assert.True(Get(form, () => download.Visible && download.Checked));
            Do(form, () => download.Checked = false);
            Until(() => (bool)Link(id)["permissions"]["can_download"] == false);

            var date = DateTime.Today.AddDays(3);
            var picker = PickDate(date);
            ClickLink(form, "SetExpirationLink");
            Assert.NotNull(picker.Result);
            Until(() => Expiry(id) == date);
            Until(() => Get(form, () => Find(form, "ExpiryLabel").Text) == string.Format(Strings.GetString("YourLinkExpiresLabel"), date.ToShortDateString()));

            // a past date is not sent (ShowDatePicker keeps only future dates): the link keeps its expiry
            picker = PickDate(DateTime.Today.AddDays(-1));
            ClickLink(form, "EditExpiryLink");
            Assert.NotNull(picker.Result);
            Until(() => Get(form, () => Find(form, "EditExpiryLink").Visible));
            Assert.Equal(date, Expiry(id));

            ClickLink(form, "RemoveExpiryLink");
            Until(() => Expiry(id) == null && Get(form, () => Find(form, "SetExpirationLink").Visible));
            CloseShareWindow(form);
        }

        [Fact]
        public void BackstageShareTabShowsAndChangesTheLink()
        {
            var id = TrackedBoxFile(Alice);
            var url = (string)Link(id, "{}")["url"];
            _fixture.Window.ShowBackstage("BoxShareBackstageTab");
            Until(() => _fixture.Item("BsSharedLink").Label == url);
            Assert.Equal(Levels.Select(Strings.GetString), _fixture.Item("BsAccessLevel").ItemLabels);
            Assert.Equal(1, _fixture.Item("BsAccessLevel").SelectedIndex);

            _fixture.Click("BsCopyLink");
            Assert.True(_fixture.Item("BsCopiedToClipboard").Shown);
            Assert.Equal(url, _fixture.Window.Invoke(new Func<string>(Clipboard.GetText)));
            Until(() => !_fixture.Item("BsCopiedToClipboard").Shown, 5000);

            _fixture.Window.SelectItem("BsAccessLevel", 0);
            Assert.Equal("open", (string)Link(id)["access"]);
            _fixture.Window.SelectItem("BsAccessLevel", 1);
            Assert.Equal("company", (string)Link(id)["access"]);

            _fixture.Click("BsShowAdvanced");
            Assert.True(_fixture.Item("BsCanDownload").Shown && _fixture.Item("BsCanDownload").Pressed);
            _fixture.Click("BsCanDownload");
            Assert.False((bool)Link(id)["permissions"]["can_download"]);

            var date = DateTime.Today.AddDays(2);
            var picker = PickDate(date);
            _fixture.Click("BsSetExpiry");
            Assert.NotNull(picker.Result);
            Assert.Equal(date, Expiry(id));
            Assert.Equal(string.Format(Strings.GetString("YourLinkExpiresLabel"), date.ToShortDateString()), _fixture.Item("BsLinkExpires").Label);
            _fixture.Click("BsRemoveExpiry");
            Assert.Null(Expiry(id));
            Assert.True(_fixture.Item("BsSetExpiry").Shown);

            // Email and open hand a URL to the shell; Mono here has no handler for it, so Process.Start throws from the callback.
            _fixture.Click("BsEmailLink");
            Assert.Contains("EmailShareLink", _fixture.Window.LastError?.ToString() ?? "");
            _fixture.Click("BsSharedLink");
            Assert.Contains("SharedLinkClick", _fixture.Window.LastError?.ToString() ?? "");

            var warning = _fixture.Answer("BoxMessageBox", "MessageBoxYes");
            _fixture.Window.SelectItem("BsAccessLevel", 3);
            Assert.NotNull(warning.Result);
            Assert.Null(Link(id));
            _fixture.Click("BsCreateSharedLink");
            Assert.Equal("company", (string)Link(id)["access"]);
            Assert.Equal((string)Link(id)["url"], _fixture.Item("BsSharedLink").Label);
        }

        [Fact]
        public void SharingADocumentNotOnBoxSavesItThenCreatesTheLink()
        {
            SignIn(Alice);
            var name = "Share-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pptx";
            var path = Path.Combine(_fixture.Folder, name);
            File.WriteAllText(path, "slides");
            _fixture.Window.OpenPresentation(path);
            var form = ShareWindow(null);
            var save = Task.Run(() =>
            {
                var picker = WaitForm("FilePickerSaveForm");
                Until(() => Get(picker, () => ((ComboBox)Find(picker, "pathComboBox")).Items.Count > 0));
                Do(picker, () => ((Button)Find(picker, "saveButton")).PerformClick());
            });
            ClickLink(form, "EnableSharingLink");
            save.Wait();
            Until(() => _fixture.Item("ViewOnBox").Shown);
            var id = (string)JObject.Parse(_fixture.Api(_fixture.Service.SignIn(Alice), HttpMethod.Get, "2.0/search?query=" + name))["entries"].Single()["id"];
            Until(() => Link(id) != null && Get(form, () => Find(form, "LinkUrl").Text) == (string)Link(id)["url"]);
            Assert.Equal("company", (string)Link(id)["access"]);
            CloseShareWindow(form);
        }

        [Fact]
        public void ShareErrorsShowTheirMessagesAndA401SignsOut()
        {
            var id = TrackedBoxFile(Alice);
            Link(id, "{}");
            var serviceUrl = Environment.GetEnvironmentVariable("BOX_SERVICE_URL");
            try
            {
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", "http://127.0.0.1:9/");
                var message = _fixture.Answer("BoxMessageBox", "OkButton");
                var form = ShareWindow(null);
                Assert.Contains(Strings.GetString("ErrorConnection"), message.Result);
                CloseShareWindow(form);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", serviceUrl);
            }

            // the session is revoked at the service: the next change gets 401, the add-in signs out and the window closes
            var window = ShareWindow((string)Link(id)["url"]);
            var session = ServiceLocator.Instance.GetService<IDataStoreService>().AuthSession;
            using (var client = new HttpClient())
            {
                client.PostAsync(_fixture.Service.BaseUrl + "oauth2/revoke", new StringContent("token=" + session.RefreshToken, Encoding.ASCII, "application/x-www-form-urlencoded")).Result.Dispose();
            }
            Do(window, () => ((ComboBox)Find(window, "AccessLevelComboBox")).SelectedIndex = 0);
            Assert.True(_click.Wait(20000), "the share window stayed open");
            Assert.False(_fixture.SignedIn);
        }

        [Fact]
        public void ChangingTheLinkOfAnotherUsersFileIsForbidden()
        {
            var id = TrackedBoxFile("bob@example.com", Alice);
            Link(id, "{}");
            var form = ShareWindow((string)Link(id)["url"]);
            var message = _fixture.Answer("BoxMessageBox", "OkButton");
            Do(form, () => ((ComboBox)Find(form, "AccessLevelComboBox")).SelectedIndex = 0);
            Assert.Contains(Strings.GetString("SharedLinkForbidden"), message.Result);
            Assert.Equal("company", (string)Link(id)["access"]);
            CloseShareWindow(form);
        }

        /// <summary>Closes what a failed test left open: its dialogs (newest first) and the backstage.</summary>
        public void Dispose()
        {
            for (var i = 0; i < 5; i++)
            {
                Form open = null;
                try
                {
                    open = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f != _fixture.Window);
                }
                catch (InvalidOperationException)
                {
                }
                if (open == null)
                {
                    break;
                }
                open.BeginInvoke((Action)open.Close);
                AddInFixture.WaitFor(() => !open.Visible, 5000);
            }
            _fixture.Window.HideBackstage();
        }

        #region Helpers

        /// <summary>
        /// Uploads a new file as its owner with the API, then opens it in the add-in as the given user from the ribbon's recent files
        /// (the user downloads it with the API first when it is not theirs, so that it is among their recents); returns its id.
        /// </summary>
        private string TrackedBoxFile(string login, string owner = null)
        {
            var name = "Share-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pptx";
            string id;
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _fixture.Service.SignIn(owner ?? login));
                content.Add(new StringContent("{\"name\":\"" + name + "\",\"parent\":{\"id\":\"0\"}}"), "attributes");
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("slides of " + name)), "file", name);
                id = (string)JObject.Parse(client.PostAsync(_fixture.Service.BaseUrl + "api/2.0/files/content", content).Result.Content.ReadAsStringAsync().Result)["entries"][0]["id"];
            }
            if (owner != null)
            {
                _fixture.Api(_fixture.Service.SignIn(login), HttpMethod.Get, "2.0/files/" + id + "/content");
            }
            SignIn(login);
            _fixture.Window.ShowBackstage();
            _fixture.Window.HideBackstage();
            string recent = null;
            Until(() => (recent = Enumerable.Range(0, 10).Select(i => "RecentFile_" + i).FirstOrDefault(r => _fixture.Item(r).Label == name)) != null);
            _fixture.Click("RecentFiles");
            _fixture.Click(recent);
            Until(() => _fixture.Item("ViewOnBox").Shown);
            return id;
        }

        /// <summary>
        /// Signs in through the ribbon. A fresh sign-in can be undone at once by the add-in itself (the session file watcher
        /// empties the session while it reloads it, and a call made then signs out), so a failed sign-in is tried again.
        /// </summary>
        private void SignIn(string login)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    _fixture.SignIn(login);
                }
                catch (Exception) when (attempt < 3)
                {
                }
                if (!AddInFixture.WaitFor(() => !_fixture.SignedIn, 1000) || attempt == 3)
                {
                    return;
                }
            }
        }

        /// <summary>Opens the share window with the ribbon's Share; waits for it to show the link, when one is given.</summary>
        private Form ShareWindow(string url)
        {
            _click = Task.Run(() => _fixture.Click("ShareFromBox"));
            var form = WaitForm("ShareForm");
            Until(() => url == null || Get(form, () => Find(form, "LinkUrl").Text) == url);
            return form;
        }

        private void CloseShareWindow(Form form)
        {
            Do(form, () => ((Button)Find(form, "CloseButton")).PerformClick());
            Assert.True(_click.Wait(20000), "the share window did not close");
        }

        private Task<string> PickDate(DateTime date) =>
            _fixture.Answer("BoxDatePicker", "OkButton", f => ((DateTimePicker)Find(f, "DatePicker")).Value = date);

        /// <summary>The file's shared link at the service (as its owner Alice), after an optional change; null when it has none.</summary>
        private JToken Link(string id, string change = null)
        {
            var token = _fixture.Service.SignIn(Alice);
            var file = change == null
                ? _fixture.Api(token, HttpMethod.Get, "2.0/files/" + id)
                : _fixture.Api(token, HttpMethod.Put, "2.0/files/" + id, "{\"shared_link\":" + change + "}");
            var link = JObject.Parse(file)["shared_link"];
            return link.Type == JTokenType.Null ? null : link;
        }

        private DateTime? Expiry(string id) => ((DateTime?)Link(id)["unshared_at"])?.ToLocalTime().Date;

        private static void Until(Func<bool> condition, int timeoutMs = 20000, [CallerLineNumber] int line = 0) =>
            Assert.True(AddInFixture.WaitFor(condition, timeoutMs), "condition at line " + line);

        private static Form WaitForm(string name)
        {
            Form form = null;
            Until(() =>
            {
                try
                {
                    form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Name == name && f.Visible && f.IsHandleCreated);
                }
                catch (InvalidOperationException)
                {
                }
                return form != null;
            });
            return form;
        }

        private static Control Find(Form form, string name) => form.Controls.Find(name, true).First();

        /// <summary>Runs an action on the form's thread without waiting (it may open a dialog).</summary>
        private static void Do(Form form, Action action) => form.BeginInvoke(action);

        private static T Get<T>(Form form, Func<T> read) => (T)form.Invoke(read);

        private static void ClickLink(Form form, string name)
        {
            var link = (LinkLabel)Find(form, name);
            var onClicked = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            Do(form, () => onClicked.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
        }

        #endregion
    }
}
