/*
 * xUnit tests that drive the add-in's file picker the way a user would. A background task polls
 * for the picker form and runs each step on that form's thread through Invoke, while the test
 * thread clicks the ribbon and then blocks until the task ends. Each test first calls Seed, which
 * signs Alice in and builds a uniquely named folder through the service's REST API. Later checks
 * read the service back with the same token. Reply answers message boxes in parallel and must be
 * started before the step that shows the box, since that step can block until the box is answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Services;
using Box.FileSharing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>Open from Box and managing items, driven through the file picker as a user would.</summary>
    [Collection("AddIn")]
    public class OpenFromBoxTests
    {
        private readonly AddInFixture _fixture;
        /// <summary>
        /// Message boxes already answered by Reply, so a later Reply skips a box that is still
        /// visible while it closes; xUnit makes a new test class instance per test, so this set
        /// starts empty each time.
        /// </summary>
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        /// <summary>
        /// Set by Seed and still null before it runs, which is why every test calls Seed first.
        /// </summary>
        private string _token, _folderId, _folder;

        public OpenFromBoxTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void PickerBrowsesSortsFiltersAndSearches()
        {
            Seed();
            // Drops the seven-character "Picker-" prefix, keeping the random part: for
            // "Picker-0123456789" the piece is "0123456789", which a search matches in the folder
            // name, in the Deep- file inside Sub and in the fresh upload.
            string piece = _folder.Substring(7), fresh = "Fresh" + piece + ".pptx";
            // Expected listing of Sub once the fresh file is uploaded: the seeded Deep- file, then
            // the fresh one.
            var sub = new[] { "Deep-" + _folder + ".pptx", fresh };
            Drive("OpenFromBox", form =>
            {
                Enter(form, _folder);
                // Folders come first, then files by name; Sheet.xlsx is left out because the type
                // filter is on.
                Assert.Equal(new[] { "Older", "Sub", "a.pptx", "b.pptx", "c.pptx" }, Names(form));
                var row = Ui(form, () => List(form).Items[2]);
                // Columns of a file row: name, the modified time as BoxResource formats it, size,
                // and owner login.
                Assert.Equal(new[] { "a.pptx", ((BoxResource)row.Tag).ModifiedAt.ToString(), "1 KB", "alice@example.com" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text));
                Assert.Equal(List(form).SmallImageList.Images.IndexOfKey("pptx"), row.ImageIndex);
                Assert.Equal(List(form).SmallImageList.Images.IndexOfKey("folderPrivate"), Ui(form, () => List(form).Items[0].ImageIndex));
                // Raising OnClick through reflection toggles the type filter: the first click
                // shows Sheet.xlsx and the second hides it again.
                Ui(form, () => Raise(Find(form, "typeCheckBox"), "OnClick", EventArgs.Empty));
                Assert.Contains("Sheet.xlsx", Names(form));
                Ui(form, () => Raise(Find(form, "typeCheckBox"), "OnClick", EventArgs.Empty));
                Assert.DoesNotContain("Sheet.xlsx", Names(form));
                // For each of the four columns, a second click must reverse the direction found
                // after the first. Because Ui runs synchronously, the captured loop variable still
                // holds the current column.
                for (int column = 0; column < 4; column++)
                {
                    Ui(form, () => Raise(List(form), "OnColumnClick", new ColumnClickEventArgs(column)));
                    bool ascending = SortedWithFoldersTogether(form, column);
                    Ui(form, () => Raise(List(form), "OnColumnClick", new ColumnClickEventArgs(column)));
                    Assert.NotEqual(ascending, SortedWithFoldersTogether(form, column));
                }
                Enter(form, "Sub");
                // The path combo lists the folders from the root down to the current folder.
                Assert.Equal(new[] { "All Files", _folder, "Sub" }, Ui(form, () => Combo(form).Items.Cast<BoxFolder>().Select(f => f.Name).ToArray()));
                // The upload happens after Sub was listed, so the fresh file only appears after
                // RefreshButton.
                Upload(fresh, "new", Id("Sub"));
                Press(form, "RefreshButton");
                Wait(form, names => names.SequenceEqual(sub));
                // Choosing combo entry 1 goes to the parent folder, and ButtonBack must then
                // return to Sub.
                Ui(form, () => Combo(form).SelectedIndex = 1);
                Wait(form, names => names.Contains("Sub"));
                Press(form, "ButtonBack");
                Wait(form, names => names.SequenceEqual(sub));
                // Typing into the search box runs a search; its header in combo entry 0 is a plain
                // string, not a BoxFolder.
                Ui(form, () => Find(form, "SearchBox").Text = piece);
                Wait(form, names => names.SequenceEqual(new[] { "Deep-" + _folder + ".pptx", fresh, _folder }));
                Assert.Equal(string.Format(AddInFixture.Strings.GetString("SearchResults"), piece), Ui(form, () => Combo(form).Items[0].ToString()));
                // Enter searches for the exact file name, and Escape clears the search and
                // restores the folder listing.
                Ui(form, () => Key((TextBox)Find(form, "SearchBox"), fresh, Keys.Enter));
                Wait(form, names => names.SequenceEqual(new[] { fresh }) && Combo(form).Items[0] is string);
                Ui(form, () => Key((TextBox)Find(form, "SearchBox"), "", Keys.Escape));
                Wait(form, names => names.SequenceEqual(sub) && Combo(form).Items[0] is BoxFolder);
                Press(form, "HomeButton");
                // Home lists the root, where the combo keeps only the root entry.
                Wait(form, names => names.Contains(_folder) && Combo(form).Items.Count == 1);
                Press(form, "cancelButton");
            });
        }

        [Fact]
        public void OpeningAFileDownloadsOpensTracksAndRemembersItsFolder()
        {
            Seed();
            // BsBrowseBox lives on the Backstage; Drive hides it again after the click.
            _fixture.Window.ShowBackstage();
            Drive("BsBrowseBox", form =>
            {
                Enter(form, _folder);
                Select(form, "b.pptx");
                // Activating a selected file opens it and closes the picker, so no further steps
                // run on this form.
                Ui(form, () => Raise(List(form), "OnItemActivate", EventArgs.Empty));
            });
            // A downloaded file is stored under a folder named after its id.
            Assert.True(AddInFixture.WaitFor(() => Active().EndsWith(Path.Combine(Id("b.pptx"), "b.pptx"))), Active());
            Assert.Equal(new string('b', 3000), File.ReadAllText(Active()));
            Assert.True(AddInFixture.WaitFor(() => _fixture.Item("ViewOnBox").Shown && _fixture.Item("LockUnlock").Shown));
            // The opened path must be recorded in the local pptRecents.xml.
            Assert.Contains(Active(), File.ReadAllText(Directory.GetFiles(_fixture.Folder, "pptRecents.xml", SearchOption.AllDirectories).Single()));
            Assert.True(_fixture.Window.ClosePresentation());

            // Reopening the picker must start in the folder the last file came from.
            Drive("OpenFromBox", form =>
            {
                Wait(form, names => names.Contains("b.pptx"));
                Assert.Equal(_folder, Ui(form, () => (Combo(form).SelectedItem as BoxFolder)?.Name));
                Press(form, "cancelButton");
            });
            // Deleting the remembered folder makes the picker's first listing fail. Reply starts
            // before Drive because the error box can appear as soon as the picker opens.
            _fixture.Api(_token, HttpMethod.Delete, "2.0/folders/" + _folderId + "?recursive=true");
            var message = Reply("OkButton");
            Drive("OpenFromBox", form =>
            {
                Assert.Equal(AddInFixture.Strings.GetString("ErrorFetchingFiles"), message.Result);
                // After the failure the picker falls back to the root and stops loading.
                Wait(form, names => Combo(form).Items.Count == 1 && (Combo(form).Items[0] as BoxFolder)?.Name == "All Files" && !Find(form, "loadingImage").Visible);
                Press(form, "cancelButton");
            });
        }

        [Fact]
        public void OpeningShowsTheServiceErrors()
        {
            Seed();
            // OpenAndAnswer asserts that the active presentation is not the failed file; a local
            // presentation is kept active for that check.
            _fixture.Window.OpenPresentation(_fixture.Presentation);
            // A lock by Bob that prevents downloads makes Alice's open fail with the permission
            // message.
            LockAsBob("c.pptx", ",\"is_download_prevented\":true");
            Assert.Equal(AddInFixture.Strings.GetString("ErrorOpeningFilePermission"), OpenAndAnswer("c.pptx", () => { }));
            // The file is deleted after it is selected but before Open, so the download finds
            // nothing.
            Assert.Equal(AddInFixture.Strings.GetString("ErrorOpeningFileNotFound"), OpenAndAnswer("a.pptx", () => _fixture.Api(_token, HttpMethod.Delete, "2.0/files/" + Id("a.pptx"))));
            // Revoking the add-in's own refresh token makes its next call fail to sign in; the
            // add-in then signs out, so the SignIn button shows.
            string refreshToken = ServiceLocator.Instance.GetService<IDataStoreService>().AuthSession.RefreshToken;
            Assert.Equal(AddInFixture.Strings.GetString("ErrorOpeningFileLogin"), OpenAndAnswer("b.pptx", () => Post("oauth2/revoke", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshToken }))));
            Assert.True(AddInFixture.WaitFor(() => _fixture.Item("SignIn").Shown));
        }

        [Fact]
        public void PickerCreatesRenamesAndDeletesItems()
        {
            Seed();
            Drive("OpenFromBox", form =>
            {
                Enter(form, _folder);
                // New folder starts an in-place edit in the list, and Edit types the name and
                // commits it.
                Press(form, "NewFolderButton");
                Edit(form, "Reports");
                Wait(form, names => names.Contains("Reports") && Selected(form) == "Reports");
                Menu(form, "a.pptx", "Rename");
                Edit(form, "Alpha.pptx");
                Wait(form, names => names.Contains("Alpha.pptx") && Selected(form) == "Alpha.pptx");
                Menu(form, "Sub", "Rename");
                Edit(form, "Subfolder");
                Wait(form, names => names.Contains("Subfolder") && Selected(form) == "Subfolder");
                // The first delete is cancelled and the second is confirmed. The confirmation is a
                // dialog, so Menu gets showsDialog and does not wait, and each Reply is started
                // before its Menu call.
                var answer = Reply("FilePickerCancel");
                Menu(form, "Older", "Delete", true);
                Assert.Equal(string.Format(AddInFixture.Strings.GetString("FilePickerConfirmDelete"), "Older"), answer.Result);
                answer = Reply("OkButton");
                Menu(form, "Older", "Delete", true);
                Assert.NotNull(answer.Result);
                // Expected listing after the create, two renames and the delete, with folders
                // first and Sheet.xlsx still filtered out.
                Wait(form, names => names.SequenceEqual(new[] { "Reports", "Subfolder", "Alpha.pptx", "b.pptx", "c.pptx" }));
                Press(form, "cancelButton");
            });
            // The service must hold the same changes, including the hidden spreadsheet.
            Assert.Equal(new[] { "Reports", "Subfolder", "Alpha.pptx", "b.pptx", "c.pptx", "Sheet.xlsx" }, Entries(_folderId).Select(e => (string)e["name"]));
        }

        [Fact]
        public void PickerShowsConflictsAndForbiddenDeletes()
        {
            Seed();
            // Bob's lock without an expiry makes Alice's delete of c.pptx forbidden.
            LockAsBob("c.pptx", "");
            Drive("OpenFromBox", form =>
            {
                Enter(form, _folder);
                var answer = Reply("OkButton");
                // A right-click 5 pixels above the bottom edge falls below the last item, so the
                // menu offered is the one for empty space, which has New folder.
                Ui(form, () => Raise(List(form), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, List(form).ClientSize.Height - 5, 0)));
                Ui(form, () => Strip(form).Items.Cast<ToolStripItem>().Single(i => i.Text == AddInFixture.Strings.GetString("ToolTipNewFolder")).PerformClick());
                // The test expects the service to report a conflict for "sub" next to the existing
                // "Sub".
                Edit(form, "sub");
                Assert.Equal(AddInFixture.Strings.GetString("ErrorCreatingFolderConflict"), answer.Result);
                answer = Reply("OkButton");
                Menu(form, "a.pptx", "Rename");
                Edit(form, "B.pptx");
                Assert.Equal(string.Format(AddInFixture.Strings.GetString("ErrorRenamingConflict"), "a.pptx"), answer.Result);
                answer = Reply("OkButton");
                Menu(form, "c.pptx", "Delete", true);
                Assert.NotNull(answer.Result);
                // After the confirmation is answered, a second box reports that the delete was
                // refused.
                Assert.Equal(string.Format(AddInFixture.Strings.GetString("ErrorDeletingPermissions"), "c.pptx"), Reply("OkButton").Result);
                // Nothing was created, renamed or deleted.
                Wait(form, names => names.SequenceEqual(new[] { "Older", "Sub", "a.pptx", "b.pptx", "c.pptx" }));
                Press(form, "cancelButton");
            });
            Assert.Equal(new[] { "Older", "Sub", "a.pptx", "b.pptx", "c.pptx", "Sheet.xlsx" }, Entries(_folderId).Select(e => (string)e["name"]));
        }

        #region Service side

        /// <summary>Signs Alice in and gives her a folder of her own: Older/, Sub/ (holding a file named after the folder), a.pptx, b.pptx, c.pptx, Sheet.xlsx.</summary>
        private void Seed()
        {
            // The fixture signs the add-in in, while Service.SignIn returns a separate token for
            // the REST calls here.
            _fixture.SignIn();
            _token = _fixture.Service.SignIn("alice@example.com");
            // Ten random hex characters give a fresh folder for each test, so items left in the
            // root by earlier tests do not collide.
            _folder = "Picker-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            _folderId = NewFolder(_folder, "0");
            NewFolder("Older", _folderId);
            // Sub is created inside this call and receives the Deep- file named after the folder,
            // which is what the search in the first test finds.
            Upload("Deep-" + _folder + ".pptx", "deep", NewFolder("Sub", _folderId));
            // Contents of 3000, 1 and 2000 characters give the files distinct sizes for the size
            // sort.
            Upload("b.pptx", new string('b', 3000), _folderId);
            Upload("a.pptx", "a", _folderId);
            Upload("c.pptx", new string('c', 2000), _folderId);
            Upload("Sheet.xlsx", "sheet", _folderId);
        }

        /// <summary>
        /// Attributes JSON shared by folder creation and upload: a name and the parent folder's id.
        /// </summary>
        private static JObject Named(string name, string parent) => new JObject { ["name"] = name, ["parent"] = new JObject { ["id"] = parent } };

        private string NewFolder(string name, string parent) => (string)JObject.Parse(_fixture.Api(_token, HttpMethod.Post, "2.0/folders", Named(name, parent).ToString()))["id"];

        /// <summary>
        /// Multipart body with an "attributes" JSON part and a "file" part carrying the name.
        /// </summary>
        private void Upload(string name, string content, string folderId) =>
            Post("api/2.0/files/content", new MultipartFormDataContent { { new StringContent(Named(name, folderId).ToString()), "attributes" }, { new StringContent(content), "file", name } });

        private void Post(string path, HttpContent body)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _token);
                Assert.True(client.PostAsync(_fixture.Service.BaseUrl + path, body).Result.IsSuccessStatusCode);
            }
        }

        private JToken[] Entries(string folderId) => JObject.Parse(_fixture.Api(_token, HttpMethod.Get, "2.0/folders/" + folderId + "/items"))["entries"].ToArray();

        /// <summary>
        /// Looks only in the seeded folder; Single throws when the name is missing or appears
        /// twice.
        /// </summary>
        private string Id(string name) => (string)Entries(_folderId).Single(e => (string)e["name"] == name)["id"];

        /// <summary>
        /// The optional text in more is appended inside the lock object after expires_at, for
        /// example ",\"is_download_prevented\":true".
        /// </summary>
        private void LockAsBob(string name, string more) =>
            _fixture.Api(_fixture.Service.SignIn("bob@example.com"), HttpMethod.Put, "2.0/files/" + Id(name), "{\"lock\":{\"type\":\"lock\",\"expires_at\":null" + more + "}}");

        /// <summary>
        /// Returns an empty string when there is no active presentation to read, so EndsWith checks
        /// fail instead of throwing.
        /// </summary>
        private string Active()
        {
            try
            {
                return _fixture.Window.Application.ActivePresentation.FullName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        #endregion

        #region The user's side

        /// <summary>Selects the file in the picker, runs the action, clicks Open; returns the message then shown (answered OK).</summary>
        private string OpenAndAnswer(string name, Action before)
        {
            // Assigned inside the steps and read only after Drive has returned.
            Task<string> message = null;
            Drive("OpenFromBox", form =>
            {
                Enter(form, _folder);
                Select(form, name);
                // Runs after the file is selected, so the service changes between the listing and
                // the click on Open.
                before();
                message = Reply("OkButton");
                Press(form, "openButton");
            });
            // A failed open must not leave the file as the active presentation.
            Assert.False(Active().EndsWith(name));
            return message.Result;
        }

        /// <summary>Clicks the ribbon control and drives the picker it shows from a background thread; on failure closes every dialog left.</summary>
        private void Drive(string control, Action<Form> steps)
        {
            // Forms that existed before the click are excluded, so a picker left over from an
            // earlier step is not driven again.
            var old = AddInFixture.Forms();
            // The driver starts before the click, so it is already polling when the picker
            // appears, even if the click does not return until the picker closes.
            var driver = Task.Run(() =>
            {
                try
                {
                    Form form = null;
                    Assert.True(AddInFixture.WaitFor(() => (form = AddInFixture.Forms().FirstOrDefault(f => f.Name == "FilePickerOpenForm" && f.Visible && f.IsHandleCreated && !old.Contains(f))) != null));
                    steps(form);
                }
                catch
                {
                    // Closes newest forms first, so message boxes go before the picker.
                    // BeginInvoke keeps this thread from blocking, and the rethrow hands the
                    // failure to GetResult.
                    foreach (var f in AddInFixture.Forms().Where(f => f != _fixture.Window).Reverse())
                    {
                        f.BeginInvoke((Action)f.Close);
                    }
                    throw;
                }
            });
            _fixture.Click(control);
            _fixture.Window.HideBackstage();
            // GetResult rethrows the driver's own exception rather than an AggregateException.
            driver.GetAwaiter().GetResult();
        }

        /// <summary>Answers the next message box not answered yet with the button; the task ends with its message.</summary>
        private Task<string> Reply(string button) => Task.Run(() =>
        {
            Form box = null;
            // Takes the first visible message box with a handle that has not been answered yet.
            Assert.True(AddInFixture.WaitFor(() => (box = AddInFixture.Forms().FirstOrDefault(f => f.Name == "BoxMessageBox" && f.Visible && f.IsHandleCreated && !_answered.Contains(f))) != null));
            _answered.Add(box);
            // Reads the message before clicking, because the click closes the box.
            return Ui(box, () => { var text = Find(box, "MessageLabel").Text; ((Button)Find(box, button)).PerformClick(); return text; });
        });

        /// <summary>
        /// Invoke runs the delegate on the control's UI thread and blocks until it finishes.
        /// </summary>
        private static T Ui<T>(Control c, Func<T> f) => (T)c.Invoke(f);
        private static void Ui(Control c, Action a) => c.Invoke(a);
        private static Control Find(Form form, string name) => form.Controls.Find(name, true).First();
        private static void Press(Form form, string button) => Ui(form, () => ((Button)Find(form, button)).PerformClick());
        private static ListView List(Form form) => (ListView)Find(form, "ItemListView");
        private static ComboBox Combo(Form form) => (ComboBox)Find(form, "pathComboBox");
        /// <summary>
        /// The context menu is a private field of the picker control, reached through reflection.
        /// </summary>
        private static ContextMenuStrip Strip(Form form) => (ContextMenuStrip)typeof(Box.Backstage.Controls.FilePickerControl).GetField("contextMenuStrip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Find(form, "filePicker"));
        private static string[] Names(Form form) => Ui(form, () => List(form).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        /// <summary>
        /// Does not marshal to the UI thread itself; it is called only from conditions that Wait
        /// already runs there.
        /// </summary>
        private static string Selected(Form form) => List(form).SelectedItems.Count == 1 ? List(form).SelectedItems[0].Text : null;
        /// <summary>
        /// Calls a protected On* method through reflection to fire an event without real input.
        /// </summary>
        private static void Raise(Control c, string method, EventArgs e) => c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });

        /// <summary>
        /// Evaluates the condition on the UI thread; on timeout the message lists the names then
        /// shown.
        /// </summary>
        private static void Wait(Form form, Func<string[], bool> condition) =>
            Assert.True(AddInFixture.WaitFor(() => Ui(form, () => condition(List(form).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()))), string.Join(", ", Names(form)));

        /// <summary>Types into the text box and presses the key.</summary>
        private static void Key(TextBox box, string text, Keys key)
        {
            box.Text = text;
            Raise(box, "OnKeyDown", new KeyEventArgs(key));
        }

        /// <summary>Types the name into the list's in-place edit box (New folder, Rename) and presses Enter; Mono keeps that box in the list's inner item control.</summary>
        private static void Edit(Form form, string text) => Ui(form, () => Key(
            ((Control)typeof(ListView).GetField("item_control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(List(form))).Controls.OfType<TextBox>().Single(b => b.Visible), text, Keys.Return));

        private static void Select(Form form, string name)
        {
            // Waits until loading ends, so the selection is not lost to a listing still being
            // filled.
            Wait(form, names => names.Contains(name) && !Find(form, "loadingImage").Visible);
            Ui(form, () => List(form).Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true);
        }

        /// <summary>Goes Home unless the folder is listed, then double-clicks it and waits for its listing.</summary>
        private static void Enter(Form form, string name)
        {
            Wait(form, names => !Find(form, "loadingImage").Visible);
            // Home is pressed only when the folder is not in the current listing.
            if (!Names(form).Contains(name))
            {
                Press(form, "HomeButton");
            }
            Select(form, name);
            Ui(form, () => Raise(List(form), "OnItemActivate", EventArgs.Empty));
            // Done once the combo shows the entered folder and its listing has finished loading.
            Wait(form, names => (Combo(form).SelectedItem as BoxFolder)?.Name == name && !Find(form, "loadingImage").Visible);
        }

        /// <summary>Right-clicks the item and picks the context menu entry (without waiting when it shows a dialog).</summary>
        private static void Menu(Form form, string name, string key, bool showsDialog = false)
        {
            Select(form, name);
            Ui(form, () =>
            {
                var bounds = List(form).Items.Cast<ListViewItem>().Single(i => i.Text == name).Bounds;
                // Right-clicks 5 pixels in from the item's left edge at half its height, so the
                // menu opens for that item.
                Raise(List(form), "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, bounds.X + 5, bounds.Y + bounds.Height / 2, 0));
            });
            var entry = Ui(form, () => Strip(form).Items.Cast<ToolStripItem>().Single(i => i.Text == AddInFixture.Strings.GetString(key)));
            Action click = () => { Strip(form).Close(); entry.PerformClick(); };
            // BeginInvoke is used because a menu entry that opens a dialog blocks the UI thread
            // until the dialog is answered; EndInvoke waits only when no dialog follows.
            var done = form.BeginInvoke(click);
            if (!showsDialog)
            {
                form.EndInvoke(done);
            }
        }

        /// <summary>Checks the listing is sorted by the column both for folders and files, folders in one block; returns whether ascending.</summary>
        private static bool SortedWithFoldersTogether(Form form, int column)
        {
            var items = Ui(form, () => List(form).Items.Cast<ListViewItem>().Select(i => (BoxResource)i.Tag).ToArray());
            // Exactly one neighbouring pair mixes a folder and a file, so folders form a single
            // block; this needs at least one folder and one file in the listing.
            Assert.Equal(1, items.Zip(items.Skip(1), (a, b) => a is BoxFolder != b is BoxFolder).Count(x => x));
            // Sort key by column: 0 name, 1 modified time, 2 size, any other column owner login.
            Func<BoxResource, IComparable> key = r => column == 0 ? r.Name : column == 1 ? r.ModifiedAt : column == 2 ? (IComparable)r.Size : r.OwnedBy.Login;
            // The order counts as ascending when a file comes first. Each group must then be
            // non-decreasing by the key, and non-increasing otherwise.
            bool ascending = items[0] is BoxFile;
            foreach (var group in new[] { items.OfType<BoxFolder>().ToArray<BoxResource>(), items.OfType<BoxFile>().ToArray<BoxResource>() })
            {
                Assert.True(group.Zip(group.Skip(1), (a, b) => key(a).CompareTo(key(b))).All(c => ascending ? c <= 0 : c >= 0), string.Join(", ", group.Select(r => r.Name)));
            }
            return ascending;
        }

        #endregion
    }
}
