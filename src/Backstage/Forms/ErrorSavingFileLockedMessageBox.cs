using System.Windows.Forms;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// Tells the user that the Box file is locked by someone else and asks whether to unlock it, save it as a new file or cancel
    /// </summary>
    public class ErrorSavingFileLockedMessageBox : BoxMessageBox
    {
        #region Types

        /// <summary>
        /// What the user chose
        /// </summary>
        public enum UserChoices
        {
            /// <summary>
            /// Unlock the file and save again
            /// </summary>
            Unlock,

            /// <summary>
            /// Save as a new file
            /// </summary>
            SaveAs,

            /// <summary>
            /// Do not save
            /// </summary>
            Cancel
        }

        #endregion

        #region Constructor

        public ErrorSavingFileLockedMessageBox() : base("ErrorSavingFileLockedTitle")
        {
            AddButton("ErrorSavingFileLockedUnlockButton", DialogResult.Yes, "ErrorSavingFileLockedUnlockButtonTooltip");
            AddButton("ErrorSavingFileLockedSaveAsButton", DialogResult.No, "ErrorSavingFileLockedSaveAsButtonTooltip");
            AddButton("FilePickerCancel", DialogResult.Cancel);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The choice the user made when the dialog closed
        /// </summary>
        public UserChoices UserChoice()
        {
            UserChoices choice = DialogResult == DialogResult.Yes ? UserChoices.Unlock
                               : DialogResult == DialogResult.No ? UserChoices.SaveAs
                               : UserChoices.Cancel;
            Logging.LogInfo("File locked dialog: user chose {0}", choice);
            return choice;
        }

        #endregion
    }
}
