/*
 * Draws each row of the path drop-down itself. A BoxFolder shows its Name and any other item its
 * ToString. Text is left-aligned, vertically centred, cut with an ellipsis when too wide, and '&'
 * is drawn as a literal character.
 */
using System.Windows.Forms;
using Box.FileSharing;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// The file picker's path drop-down: draws each item, a folder by its name
    /// </summary>
    public class FolderPathComboBoxControl : ComboBox
    {
        #region Overrides

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when there is no item to draw; then only the background and focus
            // rectangle are painted.
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                object item = Items[e.Index];
                BoxFolder folder = item as BoxFolder;
                string text = folder != null ? folder.Name : item.ToString();
                TextRenderer.DrawText(e.Graphics, text, e.Font, e.Bounds, e.ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }

        #endregion
    }
}
