using System.Windows.Forms;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// Tells the user that Box holds a newer version of the file being saved and asks whether to merge it in, overwrite it or cancel
    /// </summary>
    public class MergeDocumentsForm : BoxMessageBox
    {
        #region Constructor

        public MergeDocumentsForm() : base("SaveFilePickerNewVersionExists")
        {
            AddButton("MergeButton", DialogResult.Yes, "MergeButtonTooltip");
            AddButton("OverwriteButton", DialogResult.No, "OverwriteButtonTooltip");
            AddButton("FilePickerCancel", DialogResult.Cancel);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The choice the user made when the dialog closed
        /// </summary>
        public VersionMismatchUserChoices UserChoice()
        {
            VersionMismatchUserChoices choice = DialogResult == DialogResult.Yes ? VersionMismatchUserChoices.Merge
                                              : DialogResult == DialogResult.No ? VersionMismatchUserChoices.Overwrite
                                              : VersionMismatchUserChoices.Cancel;
            Logging.LogInfo("Version mismatch dialog: user chose {0}", choice);
            return choice;
        }

        #endregion
    }
}
