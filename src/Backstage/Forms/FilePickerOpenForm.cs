/*
 * Lets the user pick a Box file to open, with a FilePickerControl filling the form above an Open
 * and a Cancel button. Choosing a file, by double-click or Open, queues its download with
 * FileViewManager, records the folder for the next picker in FilePickerViewManager and closes with
 * OK. Open on a folder browses into it instead. Every close path runs the picker's CleanUp. Both
 * managers are fetched from ServiceLocator on each use, not cached.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Controls;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// The file picker to open a file from Box: opening a folder shows it, choosing a file queues its download and closes with OK
    /// </summary>
    public class FilePickerOpenForm : Form
    {
        #region Fields

        private IContainer components;
        private Button cancelButton;
        private Button openButton;
        private FilePickerControl filePicker;

        #endregion

        #region Constructor

        public FilePickerOpenForm()
        {
            InitializeComponent();
            InitializeResources();
            // Places the buttons and the picker for the starting client size before the form is
            // shown, overriding the designer's positions.
            OnResize(null);
            FormClosing += FilePickerOpenForm_FormClosing;
            filePicker.FileDoubleClicked += filePicker_FileDoubleClicked;
            openButton.Click += openButton_Click;
            cancelButton.Click += cancelButton_Click;
        }

        #endregion

        #region Properties

        private static FileViewManager FileViewManager { get { return ServiceLocator.Instance.GetService<FileViewManager>(); } }

        private static FilePickerViewManager FilePickerViewManager { get { return ServiceLocator.Instance.GetService<FilePickerViewManager>(); } }

        #endregion

        #region Event Handlers

        private void filePicker_FileDoubleClicked(object sender, EventArgs e)
        {
            // Acts only when the first selected item is a file; double-clicking a folder does
            // nothing here.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                QueueDownloadAndClose(filePicker.SelectedItems()[0].Tag as BoxFile);
            }
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            // Only the first selected item counts; with nothing selected the click does nothing.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                filePicker.OpenFileFolder_Click(sender, e);
            }
            else if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                QueueDownloadAndClose(filePicker.SelectedItems()[0].Tag as BoxFile);
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void FilePickerOpenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            filePicker.CleanUp();
        }

        #endregion

        #region Helper Methods

        private void QueueDownloadAndClose(BoxFile file)
        {
            Logging.LogInfo("Opening file {0} from Box", file.Id);
            FileViewManager.QueueDownload(file);
            // Set before Close so a modal caller gets OK; the Cancel button and the window's close
            // box never set it.
            DialogResult = DialogResult.OK;
            // Stores the parent of the last back-stack entry as the folder to start from next
            // time, only when both the entry and its parent exist.
            if (FilePickerViewManager.LastBackStackItem() != null && FilePickerViewManager.LastBackStackItem().Parent != null)
                FilePickerViewManager.LastViewedFolderId = FilePickerViewManager.LastBackStackItem().Parent.Id;
            Close();
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            Text = CommonFunctions.GetString("OpenFilePickerTitle");
            openButton.Text = CommonFunctions.GetString("FilePickerOpen");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // With the 670x350 start size and 75x23 buttons, Cancel lands at (585, 317) and Open
            // at (500, 317), and the picker leaves 350 - 317 + 10 = 43 pixels for the button row.
            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - 10, ClientSize.Height - cancelButton.Height - 10);
            openButton.Location = new Point(cancelButton.Location.X - openButton.Width - 10, cancelButton.Location.Y);
            filePicker.ResizeControl(ClientSize, ClientSize.Height - openButton.Location.Y + 10);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cancelButton = new System.Windows.Forms.Button();
            this.openButton = new System.Windows.Forms.Button();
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
            // openButton
            // 
            this.openButton.Location = new System.Drawing.Point(494, 318);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(75, 23);
            this.openButton.TabIndex = 2;
            this.openButton.UseVisualStyleBackColor = true;
            // 
            // filePicker
            // 
            this.filePicker.Location = new System.Drawing.Point(0, 0);
            this.filePicker.Name = "filePicker";
            this.filePicker.Size = new System.Drawing.Size(670, 341);
            this.filePicker.TabIndex = 0;
            // 
            // FilePickerOpenForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 350);
            this.Controls.Add(this.openButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new System.Drawing.Size(686, 380);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Name = "FilePickerOpenForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
