using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Utils;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// The add-in's message box: a localized text and a row of buttons, shown modally on the UI thread
    /// </summary>
    public class BoxMessageBox : Form
    {
        #region Fields

        private readonly string _titleKey;
        private readonly List<Tuple<string, DialogResult, string>> _buttons = new List<Tuple<string, DialogResult, string>>();
        private readonly List<Button> _buttonControls = new List<Button>();
        private Action _prepare;
        private System.ComponentModel.IContainer components;
        private Label MessageLabel;
        private ToolTip toolTip;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a message box with the standard buttons asked for
        /// </summary>
        /// <param name="buttons">OK, OKCancel, YesNo or YesNoCancel</param>
        public BoxMessageBox(MessageBoxButtons buttons) : this("ApplicationName")
        {
            if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel)
            {
                AddButton("MessageBoxYes", DialogResult.Yes);
                AddButton("MessageBoxNo", DialogResult.No);
            }
            else
            {
                AddButton("OkButton", DialogResult.OK);
            }

            if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel)
            {
                AddButton("FilePickerCancel", DialogResult.Cancel);
            }
        }

        /// <summary>
        /// Creates a message box without buttons; derived dialogs add their own
        /// </summary>
        /// <param name="titleKey">Resource key of the title used by ShowDialogWithInvoke</param>
        protected BoxMessageBox(string titleKey)
        {
            _titleKey = titleKey;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Shows the message of the resource key, formatted with the arguments, under the default title
        /// </summary>
        /// <returns>The DialogResult of the button pressed</returns>
        public DialogResult ShowDialogWithInvoke(string key, params object[] args)
        {
            return ShowDialogWithTitleAndInvoke(_titleKey, key, args);
        }

        /// <summary>
        /// Shows the message of the resource key, formatted with the arguments, under the title of the title key
        /// </summary>
        /// <returns>The DialogResult of the button pressed</returns>
        public DialogResult ShowDialogWithTitleAndInvoke(string titleKey, string key, params object[] args)
        {
            string message = CommonFunctions.GetString(key) ?? key;
            string title = CommonFunctions.GetString(titleKey);
            message = args != null && args.Length > 0 ? string.Format(message, args) : message;
            Logging.LogInfo("Showing message {0}", key);
            // the controls are made and measured on the thread that shows them: the drawing library is not thread-safe
            _prepare = () =>
            {
                if (components == null) // shown before: the controls are there
                {
                    InitializeComponent();
                    Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
                    _buttons.ForEach(AddButtonControl);
                }
                Text = title;
                MessageLabel.Text = message;
                LayoutControls();
            };
            DialogResult result = ShowModal();
            Logging.LogInfo("Message {0} answered with {1}", key, result);
            return result;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Adds a button; the buttons are laid out from left to right in the order added
        /// </summary>
        /// <param name="textKey">Resource key of the text; also the button's Name</param>
        /// <param name="result">DialogResult the button closes the dialog with</param>
        /// <param name="tooltipKey">Resource key of the tooltip, if any</param>
        protected void AddButton(string textKey, DialogResult result, string tooltipKey = null)
        {
            _buttons.Add(Tuple.Create(textKey, result, tooltipKey));
        }

        private void AddButtonControl(Tuple<string, DialogResult, string> spec)
        {
            var button = new Button
            {
                Name = spec.Item1,
                Text = CommonFunctions.GetString(spec.Item1),
                DialogResult = spec.Item2,
                AutoSize = true,
                MinimumSize = new Size(75, 23),
                TabIndex = _buttonControls.Count + 1,
                UseVisualStyleBackColor = true
            };
            if (spec.Item3 != null)
            {
                toolTip.SetToolTip(button, CommonFunctions.GetString(spec.Item3));
            }
            if (_buttonControls.Count == 0)
            {
                AcceptButton = button;
            }
            if (spec.Item2 == DialogResult.Cancel)
            {
                CancelButton = button;
            }
            _buttonControls.Add(button);
            Controls.Add(button);
        }

        /// <summary>
        /// Shows the dialog modally on the UI thread (the thread of the first open form) and waits for it to close.
        /// Without an open form it is shown on the calling thread.
        /// </summary>
        protected virtual DialogResult ShowModal()
        {
            Form uiForm = UiThreadForm();
            if (uiForm != null && uiForm.InvokeRequired)
            {
                try
                {
                    return (DialogResult)uiForm.Invoke(new Func<DialogResult>(PrepareAndShowDialog));
                }
                catch (InvalidOperationException ex)
                {
                    // the form went away meanwhile
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
            return PrepareAndShowDialog();
        }

        /// <summary>
        /// Makes the controls, then shows the dialog modally on the calling thread
        /// </summary>
        private DialogResult PrepareAndShowDialog()
        {
            _prepare();
            return ShowDialog();
        }

        #endregion

        #region Helper Methods

        private static Form UiThreadForm()
        {
            try
            {
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form form = Application.OpenForms[i];
                    if (form.IsHandleCreated && !form.IsDisposed)
                        return form;
                }
            }
            catch (Exception ex)
            {
                // the list of open forms changed on another thread
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            return null;
        }

        private void LayoutControls()
        {
            Size messageSize = MessageLabel.GetPreferredSize(new Size(MessageLabel.MaximumSize.Width, 0));
            int buttonsWidth = 0;
            foreach (Button button in _buttonControls)
            {
                button.Size = button.GetPreferredSize(Size.Empty);
                buttonsWidth += button.Width + 6;
            }
            int width = Math.Max(Math.Max(messageSize.Width, buttonsWidth) + 24, 250);
            int top = MessageLabel.Top + messageSize.Height + 20;
            int left = width - 12 - buttonsWidth + 6;
            foreach (Button button in _buttonControls)
            {
                button.Location = new Point(left, top);
                left += button.Width + 6;
            }
            ClientSize = new Size(width, top + 23 + 12);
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
            this.components = new System.ComponentModel.Container();
            this.MessageLabel = new System.Windows.Forms.Label();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.AutoSize = true;
            this.MessageLabel.Location = new System.Drawing.Point(12, 15);
            this.MessageLabel.MaximumSize = new System.Drawing.Size(420, 0);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.TabIndex = 0;
            // 
            // BoxMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(250, 90);
            this.Controls.Add(this.MessageLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = GetType().Name;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
