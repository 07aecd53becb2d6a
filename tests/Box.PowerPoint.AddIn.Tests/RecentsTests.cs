/*
 * Tests the ribbon's recent files and folders end to end against the test service. Each test
 * creates folders and files through the service API with its own token. It then triggers a
 * refresh, either by signing the add-in in anew or by opening the backstage. Finally it reads the
 * numbered RecentFile_, OpenRecentFolder_ and SaveRecentFolder_ items through the fixture. Picker
 * checks run on a worker task that polls the open form for the folder it shows before answering
 * it, while the test thread clicks the ribbon item. Local recents come from pptRecents.xml files
 * under the fixture's appdata folder, and log reads start at a byte mark so only new entries
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Controls;
using Box.Backstage.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>Job 12: the ribbon's recent files and folders (service events merged with local recents).</summary>
    [Collection("AddIn")]
    public class RecentsTests
    {
        private const string Carol = "carol@example.net";
        /// <summary>
        /// Separator placed between folder names in a recent file's screentip path, as the
        /// assertion on the first recent file shows.
        /// </summary>
        private const string Sep = " \u00bb ";
        private readonly AddInFixture _fixture;
        /// <summary>
        /// Eight hex characters of a new GUID, appended to every folder and file name so that
        /// entries left by other tests or earlier runs on the shared service never match.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Token obtained from the service directly, not through the add-in, and used for the
        /// test's own API calls.
        /// </summary>
        private readonly string _token;

        public RecentsTests(AddInFixture fixture)
        {
            _fixture = fixture;
            _token = fixture.Service.SignIn(Carol);
        }

        [Fact]
        public void RecentFilesListTheNewestSupportedFilesOnceWithPathsAndOpenOnClick()
        {
            var folder = NewFolder("Recent " + _id);
            var x = Upload("x" + _id + ".pptx", folder, "x content");
            // Uploaded as a type the recents must leave out.
            Upload("skip" + _id + ".zip", folder, "zip");
            // Parent id 0 is the root, which the screentips call All Files.
            Upload("y" + _id + ".pptx", "0", "y content");
            // Fetching x's content gives x a newer event than y, so x ranks first even though it
            // has both an upload and a download event.
            _fixture.Api(_token, HttpMethod.Get, "2.0/files/" + x + "/content");

            // A fresh sign-in is one refresh trigger; opening the backstage is the other.
            SignInAfresh();

            // Waiting on the first label lets the asynchronous fetch finish before the whole list
            // is read.
            Assert.True(AddInFixture.WaitFor(() => Label("RecentFile_0") == "x" + _id + ".pptx"), "recents not refreshed after sign-in");
            Assert.Equal(new[] { "x" + _id + ".pptx", "y" + _id + ".pptx" }, Labels("RecentFile_").Take(2));
            Assert.Single(Labels("RecentFile_"), l => l.StartsWith("x" + _id));
            Assert.DoesNotContain("skip" + _id + ".zip", Labels("RecentFile_"));
            Assert.Equal("All Files" + Sep + "Recent " + _id, _fixture.Item("RecentFile_0").Screentip);
            Assert.Equal("All Files", _fixture.Item("RecentFile_1").Screentip);
            // Folders are ordered by their newest file, so x's folder comes before the root.
            Assert.Equal(new[] { "Recent " + _id, "All Files" }, Labels("OpenRecentFolder_").Take(2));
            Assert.Equal(Labels("OpenRecentFolder_"), Labels("SaveRecentFolder_"));

            _fixture.Click("RecentFile_0");

            Assert.True(AddInFixture.WaitFor(() => _fixture.Window.Application.ActivePresentation.Name == "x" + _id + ".pptx"), "recent file not opened");
            // The opened presentation is a local copy of the file's service content, so its text
            // equals what was uploaded.
            Assert.Equal("x content", File.ReadAllText(_fixture.Window.Application.ActivePresentation.FullName));
        }

        [Fact]
        public async Task RecentFolderOpensTheOpenAndSavePickersThere()
        {
            var folder = NewFolder("Folder " + _id);
            Upload("f" + _id + ".pptx", folder, "f content");
            SignInAfresh();
            Assert.True(AddInFixture.WaitFor(() => Label("OpenRecentFolder_0") == "Folder " + _id), "recent folder missing");
            OpenLocalPresentation();

            // The answering task is started before the click because the click does not return
            // until the picker closes; it presses Cancel once the picker shows the folder.
            var open = InPicker("FilePickerOpenForm", "cancelButton", folder, null);
            _fixture.Click("OpenRecentFolder_0");
            Assert.Equal(folder, await open);

            var saved = "Saved" + _id + ".pptx";
            // The fill callback types the file name into the save form before Save is pressed.
            var save = InPicker("FilePickerSaveForm", "saveButton", folder, f => f.Controls.Find("fileNameTextBox", true)[0].Text = saved);
            _fixture.Click("SaveRecentFolder_0");
            Assert.Equal(folder, await save);
            // Polls the folder listing, since the upload may complete after the picker has closed.
            Assert.True(AddInFixture.WaitFor(() => _fixture.Api(_token, HttpMethod.Get, "2.0/folders/" + folder + "/items").Contains(saved)), "not saved into the recent folder");

            // opening the backstage refreshes the recents: the saved file comes first
            InBackstage(() => Label("RecentFile_0") == saved, "recents not refreshed on OnShow");
        }

        [Fact]
        public void AtMostTenServiceFilesAreListedAndALocalRecentBeyondThemAddsItsFolder()
        {
            var local = NewFolder("Local " + _id);
            Upload("l" + _id + ".pptx", local, "l content");
            SignInAfresh();
            Assert.True(AddInFixture.WaitFor(() => Label("RecentFile_0") == "l" + _id + ".pptx"), "recent file missing");
            // Opening the file through the ribbon makes it a local recent as well as a service
            // event.
            _fixture.Click("RecentFile_0");
            Assert.True(AddInFixture.WaitFor(() => _fixture.Window.Application.ActivePresentation.Name == "l" + _id + ".pptx"), "recent file not opened");

            // the service stamps events to the second: the newer files must come in a later second than the local recent
            Assert.True(AddInFixture.WaitFor(() => LocalRecents().Contains("l" + _id + ".pptx")), "no local recent");
            var opened = DateTime.Now;
            // The result is ignored: this only delays until the clock's second changes or the wait
            // times out.
            AddInFixture.WaitFor(() => DateTime.Now.Second != opened.Second);
            var many = NewFolder("Many " + _id);
            // Names g01 to g10 in upload order, so g10 is the newest and should be listed first.
            var names = Enumerable.Range(1, 10).Select(i => "g" + i.ToString("00") + _id + ".pptx").ToList();
            // Each file's content is simply its own name.
            names.ForEach(n => Upload(n, many, n));
            OpenLocalPresentation();
            InBackstage(() => Label("RecentFile_0") == names.Last(), "recents not refreshed on OnShow");

            // Reversed, the upload order is the expected list: exactly ten service files, with the
            // older local recent pushed out.
            names.Reverse();
            Assert.Equal(names, Labels("RecentFile_"));
            // The local recent no longer appears among the files, but it still adds its folder
            // after the Many folder.
            Assert.Equal(new[] { "Many " + _id, "Local " + _id }, Labels("OpenRecentFolder_"));
        }

        [Fact]
        public void AFailedFetchKeepsTheListsAndA401SignsOut()
        {
            var folder = NewFolder("Errors " + _id);
            Upload("e1" + _id + ".pptx", folder, "e1");
            SignInAfresh();
            OpenLocalPresentation();
            Assert.True(AddInFixture.WaitFor(() => Label("RecentFile_0") == "e1" + _id + ".pptx"), "recent file missing");
            // e2 is uploaded only after e1 is shown, so it can appear only on a later successful
            // refresh.
            Upload("e2" + _id + ".pptx", folder, "e2");

            // the service cannot be reached while the backstage opens: the lists stay
            var log = Path.Combine(_fixture.Folder, "box.log");
            // Current log length in bytes, so LogSince reads only what the failing fetch writes.
            var mark = new FileInfo(log).Length;
            var url = Environment.GetEnvironmentVariable("BOX_SERVICE_URL");
            try
            {
                // Points the add-in at a port with nothing listening while the backstage opens;
                // the finally block restores the variable so later fetches reach the service.
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", "http://127.0.0.1:1/");
                InBackstage(() => LogSince(log, mark).Contains("FetchRecents"), "the failed fetch was not logged");
            }
            finally
            {
                Environment.SetEnvironmentVariable("BOX_SERVICE_URL", url);
            }
            // the lists would change right after the logged failure: give that a moment
            Assert.False(AddInFixture.WaitFor(() => Label("RecentFile_0") != "e1" + _id + ".pptx", 1000), "the failed fetch changed the recent files");
            Assert.Equal("Errors " + _id, Label("OpenRecentFolder_0"));
            // With the variable restored, the next OnShow fetch succeeds and puts e2 first.
            InBackstage(() => Label("RecentFile_0") == "e2" + _id + ".pptx", "recents not refreshed on OnShow");

            // the session is revoked at the service (refresh refused too): fetching the recents signs out
            Revoke(ServiceLocator.Instance.GetService<IDataStoreService>().AuthSession.AccessToken);
            InBackstage(() => !_fixture.SignedIn, "a 401 on the recents did not sign out");
            // Once signed out, the ribbon shows the SignIn button again.
            Assert.True(_fixture.Item("SignIn").Shown);
        }

        #region Helpers

        /// <summary>Opens the backstage (its OnShow refreshes the recents), waits for the condition, leaves it.</summary>
        private void InBackstage(Func<bool> condition, string failure)
        {
            // Hiding first makes ShowBackstage raise a fresh OnShow even if a backstage was
            // already open; the finally block leaves none open for the next test, even when the
            // wait fails.
            _fixture.Window.HideBackstage();
            try
            {
                _fixture.Window.ShowBackstage();
                Assert.True(AddInFixture.WaitFor(condition), failure);
            }
            finally
            {
                _fixture.Window.HideBackstage();
            }
        }

        private void SignInAfresh()
        {
            _fixture.Window.HideBackstage();
            // Signs out only when signed in, so the sign-in that follows always starts a new
            // session and raises the sign-in refresh.
            if (_fixture.SignedIn)
            {
                _fixture.Click("SignOut");
            }
            _fixture.SignIn(Carol);
        }

        private void OpenLocalPresentation()
        {
            // The test id in the name gives each test its own local presentation file.
            var path = Path.Combine(_fixture.Folder, "Recents" + _id + ".pptx");
            File.WriteAllText(path, "local slides");
            _fixture.Window.OpenPresentation(path);
        }

        private string Label(string id)
        {
            var item = _fixture.Item(id);
            // Hidden items return null, which Labels uses to drop them.
            return item.Shown ? item.Label : null;
        }

        /// <summary>The labels of the visible items prefix0..prefix9.</summary>
        private List<string> Labels(string prefix)
        {
            // Items 0 to 9 are probed in order and the hidden ones are dropped, so gaps close up
            // but ribbon order is kept.
            return Enumerable.Range(0, 10).Select(i => Label(prefix + i)).Where(l => l != null).ToList();
        }

        private void Revoke(string token)
        {
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token });
                // Blocks on the response and throws if the service does not return a success
                // status.
                client.PostAsync(_fixture.Service.BaseUrl + "oauth2/revoke", form).Result.EnsureSuccessStatusCode();
            }
        }

        private string NewFolder(string name)
        {
            // Creates the folder under root id 0 and returns the id from the JSON response.
            return (string)JObject.Parse(_fixture.Api(_token, HttpMethod.Post, "2.0/folders", new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = "0" } }.ToString()))["id"];
        }

        private string Upload(string name, string folderId, string content)
        {
            using (var client = new HttpClient())
            using (var body = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _token);
                // The attributes part carries the name and parent folder as JSON; the file part
                // carries the UTF-8 bytes.
                body.Add(new StringContent(new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = folderId } }.ToString()), "attributes");
                body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", name);
                var answer = client.PostAsync(_fixture.Service.BaseUrl + "api/2.0/files/content", body).Result;
                // Returns the id of the first entry in the upload response.
                return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["entries"][0]["id"];
            }
        }

        /// <summary>Waits until the picker shows a folder (or the time is up), then answers it; the task ends with the folder it showed.</summary>
        private Task<string> InPicker(string formName, string button, string folderId, Action<Form> fill)
        {
            return Task.Run(() =>
            {
                // The outcome is not checked: the folder is read again and returned, so a timeout
                // shows up as a mismatch in the caller's assertion.
                AddInFixture.WaitFor(() => FolderShown(formName) == folderId);
                var shown = FolderShown(formName);
                // Blocks until the form has been answered, so the task ends only after that.
                _fixture.Answer(formName, button, fill).Wait();
                return shown;
            });
        }

        private static string FolderShown(string formName)
        {
            try
            {
                var form = AddInFixture.OpenForm(formName);
                // Reads the control on the form's own UI thread through Invoke; null when no such
                // form is open.
                return form == null ? null : (string)form.Invoke(new Func<string>(() =>
                    ((FilePickerControl)form.Controls.Find("filePicker", true)[0]).CurrentBoxFolder()?.Id));
            }
            catch (InvalidOperationException)
            {
                // Invoke throws InvalidOperationException when the form has no window handle, for
                // example while it is closing; that counts as no folder shown.
                return null;
            }
        }

        private string LocalRecents()
        {
            // Joins every pptRecents.xml found in any subfolder of appdata into one string for a
            // substring check.
            return string.Concat(Directory.GetFiles(Path.Combine(_fixture.Folder, "appdata"), "pptRecents.xml", SearchOption.AllDirectories)
                .Select(f => LogSince(f, 0)));
        }

        private static string LogSince(string path, long mark)
        {
            // Read and delete sharing lets the test read a file that the add-in still holds open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Clamping the mark to the length keeps the seek inside the file if it has shrunk.
                stream.Seek(Math.Min(mark, stream.Length), SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        #endregion
    }
}
