/*
 * Shows a fixed-size modal dialog for a shared link's expiry date. It opens on the current expiry,
 * or on tomorrow when the link has none. OK, or Enter since OK is the accept button, stores the
 * chosen day in the share manager's NewExpiryDate and closes with DialogResult.OK. Cancel and
 * Escape close without touching the manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Utils;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// Lets the user pick the expiry date of a shared link; OK hands the date to the share manager
    /// </summary>
    public class BoxDatePicker : Form
    {
        #region Fields

        private readonly ShareViewManagerBase _manager;
        private DateTimePicker DatePicker;
        private Button OkButton;
        private Button CancelFormButton;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the date picker
        /// </summary>
        /// <param name="manager">The share manager whose NewExpiryDate is set on OK</param>
        /// <param name="current">The link's current expiry date, if it has one</param>
        public BoxDatePicker(ShareViewManagerBase manager, DateTime? current)
        {
            _manager = manager;
            InitializeComponent();
            // Must follow InitializeComponent: it sets text on the buttons created there, and
            // before that call those fields are still null.
            InitializeResources(current.HasValue);
            // Date drops the time, so an expiry of 5 March 14:30 shows as 5 March and
            // NewExpiryDate later holds midnight of the picked day.
            DatePicker.Value = current.HasValue ? current.Value.Date : DateTime.Today.AddDays(1);
            OkButton.Click += OkButton_Click;
        }

        #endregion

        #region Helper Methods

        private void InitializeResources(bool hasExpiry)
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            // The title says whether an existing expiry is being edited or a new one set.
            Text = CommonFunctions.GetString(hasExpiry ? "EditExpiryLabel" : "SetLinkExpirationLabel");
            OkButton.Text = CommonFunctions.GetString("OkButton");
            CancelFormButton.Text = CommonFunctions.GetString("FilePickerCancel");
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            _manager.NewExpiryDate = DatePicker.Value.Date;
            Logging.LogInfo("Expiry date picked: {0}", _manager.NewExpiryDate.ToShortDateString());
        }

        private void InitializeComponent()
        {
            this.DatePicker = new System.Windows.Forms.DateTimePicker();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelFormButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DatePicker
            // 
            this.DatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.DatePicker.Location = new System.Drawing.Point(12, 12);
            this.DatePicker.Name = "DatePicker";
            this.DatePicker.Size = new System.Drawing.Size(200, 20);
            this.DatePicker.TabIndex = 0;
            // 
            // OkButton
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(56, 45);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 1;
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // CancelFormButton
            // 
            this.CancelFormButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelFormButton.Location = new System.Drawing.Point(137, 45);
            this.CancelFormButton.Name = "CancelButton";
            this.CancelFormButton.Size = new System.Drawing.Size(75, 23);
            this.CancelFormButton.TabIndex = 2;
            this.CancelFormButton.UseVisualStyleBackColor = true;
            // 
            // BoxDatePicker
            // 
            this.AcceptButton = this.OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CancelFormButton;
            this.ClientSize = new System.Drawing.Size(224, 80);
            this.Controls.Add(this.DatePicker);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.CancelFormButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BoxDatePicker";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        #endregion
    }
}
