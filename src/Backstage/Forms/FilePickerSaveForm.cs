/*
 * Runs a save dialog in which the user picks a place in the remote folder tree shown by
 * filePicker, then either overwrites an existing file or uploads a new one into the current
 * folder. Pressing Enter in the name box, double-clicking a file and clicking the save button each
 * resolve a target, check its extension and, where needed, ask for confirmation before calling
 * QueueUploadAndClose. QueueUploadAndClose queues the upload with the share and view flags,
 * remembers the folder, and closes the form with OK. FolderFetchCompleted can arrive off the UI
 * thread, and it locks the name box and save button while the last back stack item has no Parent;
 * that subscription is dropped on closing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Box.Backstage.Controls;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.Backstage.Forms
{
    public class FilePickerSaveForm : Form
    {
        /// <summary>
        /// Set once in the constructor and passed through to FileViewManager.QueueUpload with each
        /// queued upload, together with _isViewRequest.
        /// </summary>
        private readonly bool _isShareRequest;
        private readonly bool _isViewRequest;
        private IContainer components;
        private Button cancelButton;
        private Button saveButton;
        private TextBox fileNameTextBox;
        private Label fileNameLabel;
        private FilePickerControl filePicker;

        /// <summary>
        /// InitializeComponent must run first because InitializeResources, OnResize and the handler
        /// wiring all touch the controls it creates; OnResize(null) lays the controls out once for
        /// the initial client size.
        /// </summary>
        public FilePickerSaveForm(string fileName, bool isShareRequest, bool isViewRequest)
        {
            InitializeComponent();
            this.InitializeResources();
            _isShareRequest = isShareRequest;
            _isViewRequest = isViewRequest;
            OnResize(null);
            FormClosing += FilePickerSaveForm_FormClosing;
            filePicker.SelectionChanged += filePicker_SelectionChanged;
            filePicker.FileDoubleClicked += filePicker_FileDoubleClicked;
            // This handler is attached to a shared service and removed in
            // FilePickerSaveForm_FormClosing, so fetches that finish after closing no longer reach
            // this form.
            FilePickerViewManager.FolderFetchCompleted += FilePickerViewManager_FolderFetchCompleted;
            saveButton.Click += saveButton_Click;
            cancelButton.Click += cancelButton_Click;
            fileNameTextBox.Click += fileNameTextBox_Click;
            fileNameTextBox.Text = fileName;
            fileNameTextBox.KeyPress += fileNameTextBox_KeyPress;
        }

        /// <summary>
        /// Handles Enter in the name box. Only '\r' counts, and only while save is enabled and the
        /// trimmed name is not empty; other keys fall through to normal typing.
        /// </summary>
        void fileNameTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            string fileName = fileNameTextBox.Text.Trim();
            if (e.KeyChar == '\r' && saveButton.Enabled && !string.IsNullOrEmpty(fileName))
            {
                // A document that was never saved must go to a "pptx" file, otherwise to a file
                // with its current extension; an existing file with any other extension gets an
                // error box instead of being overwritten.
                string expectedFileType = CommonFunctions.DocumentHasNeverBeenSaved() ? "pptx" : CommonFunctions.DocumentExtension();
                // Matches names ignoring case among the children of the last back stack item;
                // SingleOrDefault yields null when nothing matches and throws if two files match.
                BoxFile existingFile = FilePickerViewManager.LastBackStackItem().ChildResources.SingleOrDefault(resource => resource.Type == ResourceType.File && resource.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase)) as BoxFile;
                if (existingFile != null)
                {
                    if (!CommonFunctions.GetFileExtension(existingFile.Name).Equals(expectedFileType))
                    {
                        BoxMessageBox messageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        messageBox.ShowDialogWithTitleAndInvoke("Error", "SaveFilePickerExtensionMismatch", expectedFileType);
                    }
                    else
                    {
                        BoxMessageBox confirmationMessageBox = new BoxMessageBox(MessageBoxButtons.OKCancel);
                        DialogResult confirmationDialogResult = confirmationMessageBox.ShowDialogWithInvoke("SaveFilePickerFileExists", existingFile.Name);
                        if (confirmationDialogResult == DialogResult.OK)
                            QueueUploadAndClose(fileName, null, existingFile, null);
                    }
                }
                else
                    QueueUploadAndClose(fileName, null, null, FilePickerViewManager.LastBackStackItem().Parent);
            }
        }

        /// <summary>
        /// readOnly is true only when a last back stack item exists and its Parent is null. In that
        /// state the name box is locked and save is disabled, and the button reads Open when the
        /// name box is blank, Save otherwise.
        /// </summary>
        private void FilePickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            bool readOnly = (FilePickerViewManager.LastBackStackItem() != null) && (FilePickerViewManager.LastBackStackItem().Parent == null);
            if (Disposing)
                return;

            // Invoke runs the same update on the UI thread and waits for it; both branches must
            // stay identical.
            if (fileNameTextBox.InvokeRequired)
            {
                UpdateUiDelegate d = () =>
                {
                    fileNameTextBox.ReadOnly = readOnly;
                    // The inner assignment already sets Text, and the outer one writes the same
                    // string again, so the result is one of the two localized labels.
                    saveButton.Text = string.IsNullOrWhiteSpace(fileNameTextBox.Text) && readOnly 
                                        ? (saveButton.Text = CommonFunctions.GetString("FilePickerOpen")) 
                                        : (saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave"));
                    saveButton.Enabled = !readOnly;
                };
                Invoke(d);
            }
            else
            {
                fileNameTextBox.ReadOnly = readOnly;
                saveButton.Text = string.IsNullOrWhiteSpace(fileNameTextBox.Text) && readOnly 
                                        ? (saveButton.Text = CommonFunctions.GetString("FilePickerOpen")) 
                                        : (saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave"));
                saveButton.Enabled = !readOnly;
            }        
        }

        /// <summary>
        /// Only the first selected item is used, and only when it is a file. A matching extension
        /// uploads straight over the file if it is the active Box document; otherwise the user is
        /// first asked to upload as a new version.
        /// </summary>
        void filePicker_FileDoubleClicked(object sender, EventArgs e)
        {
            string expectedFileType = CommonFunctions.DocumentHasNeverBeenSaved() ? "pptx" : CommonFunctions.DocumentExtension();

            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                BoxFile file = filePicker.SelectedItems()[0].Tag as BoxFile;
                if (!CommonFunctions.GetFileExtension(file.Name).Equals(expectedFileType))
                {
                    BoxMessageBox messageBox = new BoxMessageBox(MessageBoxButtons.OK);
                    messageBox.ShowDialogWithTitleAndInvoke("Error", "SaveFilePickerExtensionMismatch", expectedFileType);
                }
                else if (!FileViewManager.ActiveDocumentIsBoxFile || !FileViewManager.CurrentActiveBoxFile().Id.Equals(file.Id))
                {
                    BoxMessageBox confirmationMessageBox = new BoxMessageBox(MessageBoxButtons.OKCancel);
                    DialogResult confirmationDialogResult = confirmationMessageBox.ShowDialogWithInvoke("UploadAsNewVersionPrompt");

                    if (confirmationDialogResult == DialogResult.OK)
                        QueueUploadAndClose(file.Name, null, file, null);
                }
                else
                    QueueUploadAndClose(file.Name, null, file, null);
            }
        }

        /// <summary>
        /// Clearing the selection makes the save button act on the typed name, since
        /// saveButton_Click would otherwise open a selected folder instead of saving.
        /// </summary>
        private void fileNameTextBox_Click(object sender, EventArgs e)
        {
            filePicker.ClearAllSelection();
            saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
        }

        /// <summary>
        /// A selected folder turns the button into Open; a selected file copies its name into the
        /// box and restores Save. With nothing selected, the button is disabled only when the last
        /// back stack item has no Parent; in every other case it is left as it was.
        /// </summary>
        private void filePicker_SelectionChanged(object sender, EventArgs e)
        {
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                saveButton.Enabled = true;
                saveButton.Text = CommonFunctions.GetString("FilePickerOpen");
            }
            else if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                fileNameTextBox.Text = (filePicker.SelectedItems()[0].Tag as BoxFile).Name;
                saveButton.Enabled = true;
                saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            }
            else if (filePicker.SelectedItems().Count == 0 && FilePickerViewManager.LastBackStackItem() != null && FilePickerViewManager.LastBackStackItem().Parent == null)
            {
                saveButton.Enabled = false;
            }
        }

        /// <summary>
        /// A selected folder takes priority: the button navigates into it and returns without
        /// saving. A blank or whitespace-only name does nothing.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            string fileName = fileNameTextBox.Text.Trim();
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                filePicker.OpenFileFolder_Click(sender, e);
                return;
            }
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                string expectedFileType = CommonFunctions.GetValidExtension();
                BoxFile existingFile = null;
                // A selected file is reused as the target only if its name equals the typed name
                // ignoring case; otherwise the current folder listing is searched.
                if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
                {
                    BoxFile file = filePicker.SelectedItems()[0].Tag as BoxFile;
                    if (file.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        existingFile = file;
                    }
                }
                if (existingFile == null)
                {
                    existingFile = FilePickerViewManager.LastBackStackItem().ChildResources.SingleOrDefault(resource => resource.Type == ResourceType.File && resource.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase)) as BoxFile;
                }

                if (existingFile != null)
                {
                    string expectedFileExtension = CommonFunctions.GetFileExtension(existingFile.Name);
                    // An existing file passes if its extension equals GetValidExtension or is in
                    // GetValidExtensions; for example "deck.pptx" passes when "pptx" is expected.
                    if (!expectedFileExtension.Equals(expectedFileType) && !CommonFunctions.GetValidExtensions().Contains(expectedFileExtension))
                    {
                        BoxMessageBox messageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        messageBox.ShowDialogWithTitleAndInvoke("Error", "SaveFilePickerExtensionMismatch", expectedFileType);
                    }
                    else if (!FileViewManager.ActiveDocumentIsBoxFile || !FileViewManager.CurrentActiveBoxFile().Id.Equals(existingFile.Id))
                    {
                        BoxMessageBox confirmationMessageBox = new BoxMessageBox(MessageBoxButtons.OKCancel);
                        DialogResult confirmationDialogResult = confirmationMessageBox.ShowDialogWithInvoke("SaveFilePickerFileExists", existingFile.Name);
                        if (confirmationDialogResult == DialogResult.OK)
                            QueueUploadAndClose(fileName, null, existingFile, null);
                    }
                    else
                        QueueUploadAndClose(fileName, null, existingFile, null);
                }
                else
                {
                    // No match means a new file, uploaded into the Parent of the last back stack
                    // item.
                    QueueUploadAndClose(fileName, null, null, FilePickerViewManager.LastBackStackItem().Parent);
                }
            }
        }

        /// <summary>
        /// Resolved from the service locator on every access, not cached.
        /// </summary>
        private static FileViewManager FileViewManager { get { return ServiceLocator.Instance.GetService<FileViewManager>(); } }

        private static FilePickerViewManager FilePickerViewManager { get { return ServiceLocator.Instance.GetService<FilePickerViewManager>(); } }

        /// <summary>
        /// DialogResult is set to OK before Close so the caller that showed the dialog sees OK.
        /// LastViewedFolderId is updated only when the last back stack item has a Parent.
        /// </summary>
        private void QueueUploadAndClose(string fileName, string path, BoxFile destinationFile, BoxFolder destinationFolder)
        {
            FileViewManager.QueueUpload(fileName, path, destinationFile, destinationFolder, _isShareRequest, _isViewRequest);
            this.DialogResult = DialogResult.OK;
            if (FilePickerViewManager.LastBackStackItem().Parent != null)
                FilePickerViewManager.LastViewedFolderId = FilePickerViewManager.LastBackStackItem().Parent.Id;
            Close();
        }

        /// <summary>
        /// Runs for every close path; detaches from the shared view manager and lets filePicker
        /// release its own resources.
        /// </summary>
        private void FilePickerSaveForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            FilePickerViewManager.FolderFetchCompleted -= FilePickerViewManager_FolderFetchCompleted;
            filePicker.CleanUp();
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            this.saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            this.cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
            this.Text = CommonFunctions.GetString("SaveFilePickerTitle");
            this.fileNameLabel.Text = CommonFunctions.GetString("SaveFilePickerFileName");
        }

        /// <summary>
        /// Anchors Cancel 10 px from the bottom-right corner, puts Save 10 px left of it and puts
        /// the name row 10 px above them. At 670x350 with 75x23 buttons, Cancel sits at (585, 317)
        /// and Save at (500, 317). A 20 px high text box puts the label at y 287, and filePicker
        /// receives 350 - 287 + 10 = 73. The label keeps its designer X.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - 10, ClientSize.Height - cancelButton.Height - 10);
            saveButton.Location = new Point(cancelButton.Location.X - saveButton.Width - 10, cancelButton.Location.Y);
            fileNameLabel.Location = new Point(fileNameLabel.Location.X, saveButton.Location.Y - fileNameTextBox.Height - 10);
            fileNameTextBox.Location = new Point(fileNameLabel.Location.X + fileNameLabel.Width + 10, fileNameLabel.Location.Y);
            fileNameTextBox.Size = new Size(ClientSize.Width - fileNameLabel.Width - 20, fileNameTextBox.Height);
            filePicker.ResizeControl(ClientSize, ClientSize.Height - 
                                                        fileNameTextBox.Location.Y + 10);
        }

        /// <summary>
        /// Closes without setting DialogResult, so nothing is queued; FormClosing cleanup still
        /// runs.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer positions and sizes are overwritten by OnResize; only control sizes, tab order
        /// and the minimum form size carry through.
        /// </summary>
        private void InitializeComponent()
        {
            this.cancelButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.fileNameTextBox = new System.Windows.Forms.TextBox();
            this.fileNameLabel = new System.Windows.Forms.Label();
            this.filePicker = new Box.Backstage.Controls.FilePickerControl(false, true, false);
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(575, 318);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(494, 318);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 2;
            this.saveButton.UseVisualStyleBackColor = true;
            // 
            // fileNameTextBox
            // 
            this.fileNameTextBox.Location = new System.Drawing.Point(53, 281);
            this.fileNameTextBox.Name = "fileNameTextBox";
            this.fileNameTextBox.Size = new System.Drawing.Size(597, 20);
            this.fileNameTextBox.TabIndex = 3;
            // 
            // fileNameLabel
            // 
            this.fileNameLabel.AutoSize = true;
            this.fileNameLabel.Location = new System.Drawing.Point(3, 284);
            this.fileNameLabel.Name = "fileNameLabel";
            this.fileNameLabel.Size = new System.Drawing.Size(35, 13);
            this.fileNameLabel.TabIndex = 4;
            // 
            // filePicker
            // 
            this.filePicker.Location = new System.Drawing.Point(0, 0);
            this.filePicker.Name = "filePicker";
            this.filePicker.Size = new System.Drawing.Size(670, 341);
            this.filePicker.TabIndex = 0;
            // 
            // FilePickerSaveForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 350);
            this.Controls.Add(this.fileNameLabel);
            this.Controls.Add(this.fileNameTextBox);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new System.Drawing.Size(686, 380);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Name = "FilePickerSaveForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Lets FolderFetchCompleted marshal its UI update through Invoke.
        /// </summary>
        private delegate void UpdateUiDelegate();

    }
}
