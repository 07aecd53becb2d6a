/*
 * Shows progress for one file transfer, fed by an IBoxProgress<int>, and closes itself when
 * FileViewManager reports the transfer completed or failed. Progress and completion events may
 * come from other threads and are marshalled to the UI thread with Invoke. Any close, including
 * one triggered by a finished transfer, first detaches every handler and then cancels the caller's
 * token.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    public class ProgressWindow : Form
    {
        /// <summary>
        /// Supplied by the caller; Cancel is called on it each time the form starts closing.
        /// </summary>
        private readonly CancellationTokenSource _cancellationToken;
        private readonly IBoxProgress<int> _progress;
        private IContainer components;
        private ProgressBar progressBar1;
        private Button CancelButton;
        private Label ActionLabel;

        /// <summary>
        /// All three FileViewManager events share one handler, so completion and either failure
        /// close the window the same way.
        /// </summary>
        public ProgressWindow(IBoxProgress<int> progress, CancellationTokenSource cancelToken, string fileName, bool isDownload)
        {
            InitializeComponent();
            InitializeResources(fileName,isDownload);
            _progress = progress;
            _cancellationToken = cancelToken;
            FormClosing += CancelFileTransfer;
            _progress.ProgressChangedHandler += progress_changed;
            ServiceLocator.Instance.GetService<FileViewManager>().DownloadFailed += ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<FileViewManager>().FileTransferCompleted += ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<FileViewManager>().UploadFailed += ProgressWindow_CloseWindow;
        }

        private void InitializeResources(string fileName, bool isDownload)
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            this.Text = CommonFunctions.GetString("ProgressWindowTitle");
            CancelButton.Text = CommonFunctions.GetString("FilePickerCancel");       
            // fileName is formatted into the localized Downloading or Uploading string.
            ActionLabel.Text = isDownload ? string.Format(CommonFunctions.GetString("Downloading"), fileName) : string.Format(CommonFunctions.GetString("Uploading"), fileName);
        }

        private delegate void CloseFormDelegate();
        /// <summary>
        /// Returns early while disposing; otherwise it marshals Close onto the UI thread when
        /// raised from another thread.
        /// </summary>
        private void ProgressWindow_CloseWindow(object sender, EventArgs e)
        {
            if (Disposing)
                return;
            if (InvokeRequired)
            {
                CloseFormDelegate d = Close;
                Invoke(d);
            }
            else
                Close();
        }

        /// <summary>
        /// Handlers are removed before the token is cancelled, so no progress update or transfer
        /// event reaches a form that is closing.
        /// </summary>
        private void CancelFileTransfer(object sender, EventArgs e)
        {
            RemoveEventHandlers();
            _cancellationToken.Cancel();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each removal must match a subscription made in the constructor, or the form stays
        /// referenced by the shared manager.
        /// </summary>
        private void RemoveEventHandlers()
        {
            FormClosing -= CancelFileTransfer;
            _progress.ProgressChangedHandler -= progress_changed;
            ServiceLocator.Instance.GetService<FileViewManager>().DownloadFailed -= ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<FileViewManager>().FileTransferCompleted -= ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<FileViewManager>().UploadFailed -= ProgressWindow_CloseWindow;
        }

        /// <summary>
        /// Any exception from marshalling or updating is logged and swallowed, so it never
        /// propagates back into whatever raised the progress event.
        /// </summary>
        private void progress_changed(object sender, ProgressChangedEventArgs args)
        {            
            int percentage = args.ProgressPercentage;
            try
            {
                if (Disposing)
                    return;
                if (progressBar1.InvokeRequired)
                {
                    UpdateProgressDelegate d = UpdateProgressBar;
                    Invoke(d, new object[] { percentage });
                }
                else
                {
                    UpdateProgressBar(percentage);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }
        private delegate void UpdateProgressDelegate(int percentage);
        /// <summary>
        /// Values outside the bar's range are skipped rather than assigned; the designer sets no
        /// range, so with the ProgressBar default of 0 to 100 a report of 150 is ignored.
        /// </summary>
        private void UpdateProgressBar(int percentage)
        {
            try
            {
                if (percentage >= progressBar1.Minimum && percentage <= progressBar1.Maximum)
                {
                    progressBar1.Value = percentage;
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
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
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.CancelButton = new System.Windows.Forms.Button();
            this.ActionLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 33);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(437, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(374, 72);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(75, 23);
            this.CancelButton.TabIndex = 1;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ActionLabel
            // 
            this.ActionLabel.AutoSize = true;
            this.ActionLabel.Location = new System.Drawing.Point(12, 12);
            this.ActionLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.ActionLabel.Name = "ActionLabel";
            this.ActionLabel.Size = new System.Drawing.Size(0, 13);
            this.ActionLabel.TabIndex = 2;
            // 
            // ProgressWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(462, 108);
            this.Controls.Add(this.ActionLabel);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximumSize = new System.Drawing.Size(478, 146);
            this.MinimumSize = new System.Drawing.Size(478, 146);
            this.Name = "ProgressWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
