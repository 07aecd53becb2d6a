/*
 * Tests saving to Box end to end through the add-in running in PowerPoint against the test
 * service. Each test signs in, builds folders and files through the service API, opens a local
 * deck and clicks a ribbon or backstage control. When the click shows the save picker, ShowPicker
 * runs the click on a worker task and returns the form. The test then drives that form on its UI
 * thread through On, Find, OpenFolder and Save. Dialogs are answered by fixture tasks started
 * before the action that shows them. Outcomes are checked on the service: folder listings, the
 * SHA-1 of stored content, and version counts read from the service's state file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Controls;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>Issue 7: save to Box through the save picker, save a Box file (new version, merge, lock), view on Box.</summary>
    [Collection("AddIn")]
    public class SaveToBoxTests
    {
        private const string Alice = "alice@example.com";
        private readonly AddInFixture _fixture;
        /// <summary>
        /// The first user's token for the test's own service calls, separate from the add-in's
        /// sign-in.
        /// </summary>
        private readonly string _alice;

        public SaveToBoxTests(AddInFixture fixture)
        {
            _fixture = fixture;
            _alice = fixture.Service.SignIn(Alice);
        }

        [Fact]
        public void SaveToBoxUploadsACopyIntoTheChosenFolderAndTracksIt()
        {
            _fixture.SignIn(Alice);
            var folder = NewFolder("Save");
            var original = NewDeck("Plan", "plan slides");

            // The picker proposes the open deck's file name as the default.
            var picker = ShowPicker("SaveToBox", out var click);
            Assert.Equal("Plan.pptx", On(picker, () => Find(picker, "fileNameTextBox").Text));
            OpenFolder(picker, folder.Name);
            // The folder id in the name keeps the file name unique on the service.
            Save(picker, "Plan " + folder.Id);
            // The click ends only after the picker closes and the upload is done, so this waits up
            // to a minute for both.
            Assert.True(click.Wait(60000));

            var file = Assert.Single(Items(_alice, folder.Id));
            Assert.Equal("Plan " + folder.Id + ".pptx", (string)file["name"]);
            AssertOnBox((string)file["id"], Encoding.UTF8.GetBytes("plan slides"));
            // The local original is untouched, and the active presentation now has a different
            // path.
            Assert.Equal("plan slides", File.ReadAllText(original));
            Assert.NotEqual(original, Presentation.FullName);
            Assert.True(_fixture.Item("ViewOnBox").Shown);
            Assert.True(_fixture.Item("LockUnlock").Shown);
        }

        [Fact]
        public void SaveToBoxOverAnExistingNameAsksAndOtherExtensionsAreRefused()
        {
            _fixture.SignIn(Alice);
            var folder = NewFolder("Existing");
            var existing = Upload(_alice, folder.Id, "Budget.pptx", "old budget");
            // Same base name with another extension; the final count of two shows it is neither
            // replaced nor duplicated.
            Upload(_alice, folder.Id, "Budget.txt", "notes");
            NewDeck("Budget", "new budget");

            var picker = ShowPicker("SaveToBox", out var click);
            OpenFolder(picker, folder.Name);
            // Each answer task starts before the Save that shows its dialog and is read through
            // Result afterwards.
            var message = _fixture.Answer("BoxMessageBox", "OkButton");
            // A name with another extension is refused with a message naming the expected
            // extension.
            Save(picker, "Budget.txt");
            Assert.Contains(string.Format(AddInFixture.Strings.GetString("SaveFilePickerExtensionMismatch"), "pptx"), message.Result);
            // Cancelling the overwrite prompt leaves the picker open for another attempt.
            message = _fixture.Answer("BoxMessageBox", "FilePickerCancel");
            Save(picker, "Budget.pptx");
            Assert.Contains(string.Format(AddInFixture.Strings.GetString("SaveFilePickerFileExists"), "Budget.pptx"), message.Result);
            // Confirming the overwrite stores the new content in the existing file, so the folder
            // still has two items.
            message = _fixture.Answer("BoxMessageBox", "OkButton");
            Save(picker, "Budget.pptx");
            Assert.NotNull(message.Result);
            Assert.True(click.Wait(60000));

            Assert.Equal(2, Items(_alice, folder.Id).Count);
            AssertOnBox(existing, Encoding.UTF8.GetBytes("new budget"));
            Assert.True(_fixture.Item("ViewOnBox").Shown);
        }

        /// <summary>
        /// Search results are no folder to save into: their listing comes on the UI thread, the Save button is disabled, and
        /// Enter in the name box saves nothing either.
        /// </summary>
        [Fact]
        public void SaveToBoxFromSearchResultsSavesNothing()
        {
            _fixture.SignIn(Alice);
            var folder = NewFolder("Searched");
            NewDeck("Searched", "searched slides");

            var picker = ShowPicker("SaveToBox", out var click);
            var searches = new System.Collections.Generic.List<bool>();
            // For each search listing, records whether the handler ran on the picker's UI thread.
            EventHandler listed = (s, e) => { if (e is SearchEventArgs) searches.Add(!picker.InvokeRequired); };
            var pickerManager = ServiceLocator.Instance.GetService<FilePickerViewManager>();
            pickerManager.FolderFetchCompleted += listed;
            try
            {
                // Waits until the picker has loaded a folder before typing a search term.
                Assert.True(AddInFixture.WaitFor(() => On(picker, () => Picker(picker).CurrentBoxFolder()) != null));
                On(picker, () => Find(picker, "SearchBox").Text = folder.Name);
                Assert.True(AddInFixture.WaitFor(() => On(picker, () => !Find(picker, "saveButton").Enabled
                    && ((ListView)Find(picker, "ItemListView")).Items.Cast<ListViewItem>().Any(i => i.Text == folder.Name))), "no search results");
                // Exactly one search listing arrived, and it arrived on the UI thread.
                Assert.Equal(new[] { true }, searches);

                var nameBox = Find(picker, "fileNameTextBox");
                // Calls the protected OnKeyPress through reflection with Enter, as a key press in
                // the name box would.
                On(picker, () => typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(nameBox, new object[] { new KeyPressEventArgs('\r') }));
                Assert.True(On(picker, () => picker.Visible), "the picker closed to save into no folder");
                // Cancel closes the picker so that the worker's click can return.
                On(picker, () => { ((Button)Find(picker, "cancelButton")).PerformClick(); return 0; });
                Assert.True(click.Wait(60000));
            }
            finally
            {
                // Unsubscribes in finally so the handler does not stay attached to the shared
                // manager after the test.
                pickerManager.FolderFetchCompleted -= listed;
            }
            // Nothing named after the deck may have reached the root folder.
            Assert.DoesNotContain(Items(_alice, "0"), item => (string)item["name"] == "Searched.pptx");
        }

        [Fact]
        public void SaveToBoxIntoAFolderDeletedMeanwhileShowsThePickerAgain()
        {
            _fixture.SignIn(Alice);
            var folder = NewFolder("Gone");
            var name = "Orphan " + folder.Id + ".pptx";
            NewDeck("Orphan", "orphan slides");

            var picker = ShowPicker("SaveToBox", out var click);
            OpenFolder(picker, folder.Name);
            // The folder is deleted on the service after the picker opened it, so the save targets
            // a folder that no longer exists.
            _fixture.Api(_alice, HttpMethod.Delete, "2.0/folders/" + folder.Id + "?recursive=true");
            var message = _fixture.Answer("BoxMessageBox", "OkButton");
            Save(picker, name);
            Assert.Contains(string.Format(AddInFixture.Strings.GetString("ErrorSavingFolderNotFound"), folder.Name), message.Result);

            // After the message the picker comes back as a new form, which starts at root 0.
            picker = AddInFixture.WaitForm("FilePickerSaveForm");
            Assert.True(AddInFixture.WaitFor(() => On(picker, () => Picker(picker).CurrentBoxFolder()?.Id) == "0"));
            Save(picker, name);
            Assert.True(click.Wait(60000));
            Assert.Contains(Items(_alice, "0"), item => (string)item["name"] == name);
        }

        [Fact]
        public void SaveToBoxOverQuotaShowsTheMessageAndLeavesTheDocumentUnsaved()
        {
            _fixture.SignIn("carol@example.net");
            var name = "Large " + Guid.NewGuid().ToString("N") + ".pptx";
            // 1200 × 1024 bytes, enough for the test service to answer with the storage-exceeded
            // message for this account.
            NewDeck("Large", new byte[1200 * 1024]);

            // Started before the picker so it is ready for the message box that Save brings up.
            var message = _fixture.Answer("BoxMessageBox", "OkButton");
            var picker = ShowPicker("SaveToBox", out var click);
            Assert.True(AddInFixture.WaitFor(() => On(picker, () => Picker(picker).CurrentBoxFolder()) != null));
            Save(picker, name);
            Assert.Contains(AddInFixture.Strings.GetString("SaveFileStorageExceeded"), message.Result);
            Assert.True(click.Wait(60000));

            // After the failed upload the presentation stays unsaved and is not tracked, so
            // ViewOnBox stays hidden.
            Assert.Equal(MsoTriState.msoFalse, Presentation.Saved);
            // A token for this account is fetched here, since the stored token belongs to the
            // first user.
            Assert.DoesNotContain(Items(_fixture.Service.SignIn("carol@example.net"), "0"), item => (string)item["name"] == name);
            Assert.False(_fixture.Item("ViewOnBox").Shown);
        }

        [Fact]
        public void SaveOfABoxFileUploadsANewVersionInsteadOfPowerPointsSave()
        {
            var file = TrackedDeck("saved once");

            Edit("saved twice");
            // SavePresentation returns false because the add-in takes over the save and uploads a
            // version in the background; hence the wait on the count.
            Assert.False(_fixture.Window.SavePresentation());
            Assert.True(AddInFixture.WaitFor(() => Versions(file) == 2));
            AssertOnBox(file, File.ReadAllBytes(Presentation.FullName));

            Edit("saved thrice");
            _fixture.Click("SaveToBox");
            // This count is read right after the click, without waiting for the version.
            Assert.Equal(3, Versions(file));
            AssertOnBox(file, File.ReadAllBytes(Presentation.FullName));
            Assert.Equal(MsoTriState.msoTrue, Presentation.Saved);
        }

        [Fact]
        public void SaveOfABoxFileWithANewerVersionOnBoxCancelsOverwritesOrMerges()
        {
            var file = TrackedDeck("alice slides");
            var bob = _fixture.Service.SignIn("bob@example.com");
            // A second user uploads a version, so the copy on the service is newer than the one
            // open locally.
            Assert.NotNull(Upload(bob, null, "x.pptx", "bob slides", file));
            Edit("alice edit");

            // Cancel in the merge dialog uploads nothing, so the count stays at two.
            var choice = _fixture.Answer("MergeDocumentsForm", "FilePickerCancel");
            _fixture.Click("SaveToBox");
            Assert.Contains(string.Format(AddInFixture.Strings.GetString("SaveFileNewVersionExistsGroupBox"), Presentation.Name), choice.Result);
            Assert.Equal(2, Versions(file));

            // Overwrite uploads the local file as version three.
            choice = _fixture.Answer("MergeDocumentsForm", "OverwriteButton");
            _fixture.Click("SaveToBox");
            Assert.NotNull(choice.Result);
            Assert.Equal(3, Versions(file));
            AssertOnBox(file, File.ReadAllBytes(Presentation.FullName));

            // Merge takes Bob's newer version into the open presentation (which then opens as a Box file, so it gets locked)
            Assert.NotNull(Upload(bob, null, "x.pptx", "bob again", file));
            // Merge adds the newer service content after the local edit, as the EndsWith check
            // shows, and that becomes version four.
            choice = _fixture.Answer("MergeDocumentsForm", "MergeButton");
            _fixture.Click("SaveToBox");
            Assert.NotNull(choice.Result);
            Assert.True(AddInFixture.WaitFor(() => Encoding.UTF8.GetString(Presentation.Content).EndsWith("alice edit\nbob again")));
            Assert.Equal(4, Versions(file));
        }

        [Fact]
        public void SaveOfABoxFileLockedByAnotherUserOffersUnlockSaveAsOrCancel()
        {
            var file = TrackedDeck("locked slides");
            var bob = _fixture.Service.SignIn("bob@example.com");
            // A second user locks the file with no expiry; the response's lock must be an object.
            Assert.Equal(JTokenType.Object, JObject.Parse(_fixture.Api(bob, HttpMethod.Put, "2.0/files/" + file, "{\"lock\":{\"type\":\"lock\",\"expires_at\":null}}"))["lock"].Type);
            Edit("my changes");

            // The lock dialog names the user holding the lock; cancelling saves nothing.
            var choice = _fixture.Answer("ErrorSavingFileLockedMessageBox", "FilePickerCancel");
            _fixture.Click("SaveToBox");
            Assert.Contains("Bob Keller (bob@example.com)", choice.Result);
            Assert.Equal(1, Versions(file));

            // Save As opens the save picker; cancelling it still adds no version.
            choice = _fixture.Answer("ErrorSavingFileLockedMessageBox", "ErrorSavingFileLockedSaveAsButton");
            var picker = _fixture.Answer("FilePickerSaveForm", "cancelButton");
            _fixture.Click("SaveToBox");
            Assert.NotNull(choice.Result);
            Assert.NotNull(picker.Result);
            Assert.Equal(1, Versions(file));

            // Unlock removes the lock and then saves, as version two and the null lock show.
            choice = _fixture.Answer("ErrorSavingFileLockedMessageBox", "ErrorSavingFileLockedUnlockButton");
            _fixture.Click("SaveToBox");
            Assert.NotNull(choice.Result);
            Assert.Equal(2, Versions(file));
            Assert.Equal(JTokenType.Null, Info(file)["lock"].Type);
        }

        [Fact]
        public void ViewOnBoxOpensTheFilesPageOrAsksToUploadChangesFirst()
        {
            var file = TrackedDeck("view slides");
            // PATH is kept because FakeBrowser prepends to it; the finally block restores it.
            var path = Environment.GetEnvironmentVariable("PATH");
            var opened = FakeBrowser(file);
            try
            {
                _fixture.Click("ViewOnBox");
                // One line means the page was opened once.
                Assert.True(AddInFixture.WaitFor(() => Lines(opened) == 1));

                Edit("unsaved change");
                // With unsaved changes the add-in asks to upload first; cancelling opens nothing.
                var answer = _fixture.Answer("BoxMessageBox", "FilePickerCancel");
                _fixture.Click("ViewOnBox");
                Assert.Contains(AddInFixture.Strings.GetString("UploadBeforeView"), answer.Result);

                // No opens the page without uploading, so the version count stays at one.
                answer = _fixture.Answer("BoxMessageBox", "MessageBoxNo");
                _fixture.Click("ViewOnBox");
                Assert.NotNull(answer.Result);
                Assert.True(AddInFixture.WaitFor(() => Lines(opened) == 2));
                Assert.Equal(1, Versions(file));

                // Yes uploads a version first and then opens the page.
                answer = _fixture.Answer("BoxMessageBox", "MessageBoxYes");
                _fixture.Click("ViewOnBox");
                Assert.NotNull(answer.Result);
                Assert.True(AddInFixture.WaitFor(() => Lines(opened) == 3));
                Assert.Equal(2, Versions(file));
                AssertOnBox(file, File.ReadAllBytes(Presentation.FullName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        #region Helpers

        private Microsoft.Office.Interop.PowerPoint.Presentation Presentation => _fixture.Window.Application.ActivePresentation;

        /// <summary>Opens a new presentation file of its own in PowerPoint; returns its path.</summary>
        private string NewDeck(string name, string content) => NewDeck(name, Encoding.UTF8.GetBytes(content));

        private string NewDeck(string name, byte[] content)
        {
            // A folder named by a new GUID keeps the requested file name while avoiding clashes
            // between decks.
            var path = Path.Combine(_fixture.Folder, Guid.NewGuid().ToString("N"), name + ".pptx");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            _fixture.Window.OpenPresentation(path);
            return path;
        }

        /// <summary>Alice saves a new presentation into a new folder through the backstage Save to Box; returns the file id.</summary>
        private string TrackedDeck(string content)
        {
            _fixture.SignIn(Alice);
            var folder = NewFolder("Tracked");
            NewDeck("Deck", content);
            // Opens the add-in's backstage tab so that its save control can be clicked.
            _fixture.Window.ShowBackstage("BoxBackstageTab");
            var picker = ShowPicker("BsSaveToBox", out var click);
            OpenFolder(picker, folder.Name);
            Save(picker, "Deck.pptx");
            Assert.True(click.Wait(60000));
            _fixture.Window.HideBackstage();
            Assert.True(_fixture.Item("ViewOnBox").Shown);
            // The folder is new, so its only item is the saved deck.
            return (string)Assert.Single(Items(_alice, folder.Id))["id"];
        }

        /// <summary>An edit of the open presentation: its file on disk gets another line.</summary>
        private void Edit(string line)
        {
            // Appending a line changes the file on disk, and the assertion shows PowerPoint then
            // reports the presentation as unsaved.
            File.AppendAllText(Presentation.FullName, "\n" + line);
            Assert.Equal(MsoTriState.msoFalse, Presentation.Saved);
        }

        /// <summary>
        /// Mono's Process.Start(url) runs a program of that name on the PATH if there is one (it starts no xdg-open here), so a
        /// script at PATH/https:/account.box.com/files/0/f/{parent}/1/f_{id} stands in for the browser at the file's page on Box.
        /// Returns the file the script appends a line to each time.
        /// </summary>
        private string FakeBrowser(string fileId)
        {
            var bin = Path.Combine(_fixture.Folder, "bin-" + fileId);
            // The script's path mirrors the page address split at its slashes, using the parent
            // folder id read from the service.
            var page = Path.Combine(bin, "https:", "account.box.com", "files", "0", "f", (string)Info(fileId)["parent"]["id"], "1", "f_" + fileId);
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            // The script appends one line to the opened file each time it runs.
            File.WriteAllText(page, "#!/bin/sh\necho opened >> '" + bin + "/opened'\n");
            // chmod marks the script executable so it can be run from PATH.
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + page + "\"") { UseShellExecute = false }).WaitForExit();
            // Prepended with a colon so that this bin folder is searched before any other.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            return Path.Combine(bin, "opened");
        }

        /// <summary>
        /// Zero until the script has run at least once.
        /// </summary>
        private static int Lines(string path) => File.Exists(path) ? File.ReadAllLines(path).Length : 0;

        private static FilePickerControl Picker(Form form) => (FilePickerControl)Find(form, "filePicker");

        /// <summary>Opens a folder of All Files in the save picker as the user does: Home, then the folder selected and Save.</summary>
        private static void OpenFolder(Form picker, string name)
        {
            var list = (ListView)Find(picker, "ItemListView");
            var loading = Find(picker, "loadingImage");
            // Waits for the first folder to load, then presses Home to list the root.
            Assert.True(AddInFixture.WaitFor(() => On(picker, () => Picker(picker).CurrentBoxFolder()) != null));
            On(picker, () => { ((Button)Find(picker, "HomeButton")).PerformClick(); return 0; });
            // Waits until loading has finished and the folder appears in the list.
            Assert.True(AddInFixture.WaitFor(() => On(picker, () => !loading.Visible && list.Items.Cast<ListViewItem>().Any(i => i.Text == name))));
            On(picker, () =>
            {
                // With a folder selected, Save opens that folder rather than saving, as the final
                // wait confirms.
                list.Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
                ((Button)Find(picker, "saveButton")).PerformClick();
                return 0;
            });
            Assert.True(AddInFixture.WaitFor(() => On(picker, () => !loading.Visible && Picker(picker).CurrentBoxFolder()?.Name == name)));
        }

        /// <summary>Types the name in the save picker and clicks Save; a dialog it shows is answered by the caller.</summary>
        private static void Save(Form picker, string name)
        {
            // BeginInvoke, not Invoke, because Save can show a modal dialog that would block
            // Invoke until it is answered.
            picker.BeginInvoke((Action)(() =>
            {
                Find(picker, "fileNameTextBox").Text = name;
                // Clearing the selection makes Save use the typed name rather than a selected
                // item.
                Picker(picker).ClearAllSelection();
                ((Button)Find(picker, "saveButton")).PerformClick();
            }));
        }

        /// <summary>Clicks the control on a worker thread (the click returns when the picker and what it starts are done).</summary>
        private Form ShowPicker(string controlId, out Task click)
        {
            click = Task.Run(() => _fixture.Click(controlId));
            // The click never returns before the picker closes, so the form is looked up while it
            // is still open.
            return AddInFixture.WaitForm("FilePickerSaveForm");
        }

        /// <summary>
        /// Searches the whole control tree and throws if no control has that name.
        /// </summary>
        private static Control Find(Control parent, string name) => parent.Controls.Find(name, true).First();

        /// <summary>
        /// Runs the read on the control's UI thread and returns its value.
        /// </summary>
        private static T On<T>(Control control, Func<T> read) => (T)control.Invoke(read);

        private (string Id, string Name) NewFolder(string prefix)
        {
            // An eight-character GUID suffix makes each folder name unique.
            var name = prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var json = new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = "0" } }.ToString();
            return ((string)JObject.Parse(_fixture.Api(_alice, HttpMethod.Post, "2.0/folders", json))["id"], name);
        }

        private JArray Items(string token, string folderId) => (JArray)JObject.Parse(_fixture.Api(token, HttpMethod.Get, "2.0/folders/" + folderId + "/items"))["entries"];

        private JObject Info(string fileId) => JObject.Parse(_fixture.Api(_alice, HttpMethod.Get, "2.0/files/" + fileId));

        private void AssertOnBox(string fileId, byte[] content)
        {
            using (var sha1 = SHA1.Create())
            {
                // Compares the hex SHA-1 of the expected bytes with the service's sha1 field,
                // ignoring case.
                Assert.Equal(BitConverter.ToString(sha1.ComputeHash(content)).Replace("-", ""), (string)Info(fileId)["sha1"], StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>The number of versions of a file in the service's stored data (which it replaces when it saves).</summary>
        private int Versions(string fileId)
        {
            JToken item = null;
            // Retries while the state file cannot be read, for example while the service is
            // replacing it.
            AddInFixture.WaitFor(() =>
            {
                try
                {
                    item = JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Service.DataFolder, "state.json")))["Items"][fileId];
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            });
            return ((JArray)item["Versions"]).Count;
        }

        /// <summary>Uploads a new file into a folder, or a new version of a file, as that user; returns the file id.</summary>
        private string Upload(string token, string folderId, string name, string content, string fileId = null)
        {
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                // A new version sends empty attributes; a new file sends its name and parent
                // folder.
                form.Add(new StringContent(fileId != null ? "{}" : new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = folderId } }.ToString()), "attributes");
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", name);
                // With a file id, the content goes to that file's version endpoint.
                var url = _fixture.Service.BaseUrl + "api/2.0/files/" + (fileId != null ? fileId + "/" : "") + "content";
                // The null-conditional access gives null when the response has no entries; callers
                // assert on that value.
                return (string)JObject.Parse(client.PostAsync(url, form).Result.Content.ReadAsStringAsync().Result)["entries"]?[0]?["id"];
            }
        }

        #endregion
    }
}
