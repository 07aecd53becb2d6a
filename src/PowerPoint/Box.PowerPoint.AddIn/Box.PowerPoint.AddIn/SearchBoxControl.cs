/*
 * Turns typing into searches after a pause. Each text change restarts a timer, and the timer's
 * tick, Enter or Escape calls StartSearch, which stops the timer and reads the trimmed text.
 * Non-empty text becomes SearchKeyword and is raised through ExecuteSearchStarted with
 * SearchEventArgs. Empty text raises SearchCanceled only while a search is active, so clearing an
 * idle box raises nothing.
 */
using System;
using System.Windows.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Utils;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// The file picker's search box: starts a search when typing pauses or on Enter, cancels it when cleared or on Escape
    /// </summary>
    public class SearchBoxControl : TextBox
    {
        #region Events

        /// <summary>
        /// Raised with SearchEventArgs when a search is to be run
        /// </summary>
        public event EventHandler ExecuteSearchStarted;

        /// <summary>
        /// Raised when the search is cleared
        /// </summary>
        public event EventHandler SearchCanceled;

        #endregion

        #region Fields

        private readonly Timer _searchTimer;

        #endregion

        #region Properties

        /// <summary>
        /// The keyword of the last search started (empty when none)
        /// </summary>
        public string SearchKeyword { get; set; }

        #endregion

        #region Constructor

        public SearchBoxControl()
        {
            SearchKeyword = string.Empty;
            // A Windows Forms timer ticks on the UI thread, so StartSearch and the events it
            // raises run there.
            _searchTimer = new Timer { Interval = Constants.TimeToStartSearch };
            _searchTimer.Tick += (s, e) => StartSearch();
        }

        #endregion

        #region Overrides

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            _searchTimer.Stop();
            // Stop then Start restarts the countdown: keystrokes closer together than the interval
            // keep postponing the search, which fires once typing pauses.
            _searchTimer.Start();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming Enter and Escape as input keys makes them reach OnKeyDown instead of being
            // taken for dialog navigation.
            return keyData == Keys.Enter || keyData == Keys.Escape || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                if (e.KeyCode == Keys.Escape)
                    Text = string.Empty;
                StartSearch();
            }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _searchTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Helper Methods

        private void StartSearch()
        {
            // Stopping here keeps a pending tick from repeating a search just started by Enter.
            _searchTimer.Stop();
            string keyword = Text.Trim();
            if (!string.IsNullOrEmpty(keyword))
            {
                Logging.LogDebug("Search for {0}", keyword);
                SearchKeyword = keyword;
                EventHandler handler = ExecuteSearchStarted;
                if (handler != null)
                    handler(this, new SearchEventArgs { Keyword = keyword });
            }
            else if (!string.IsNullOrEmpty(SearchKeyword))
            {
                Logging.LogDebug("Search canceled");
                SearchKeyword = string.Empty;
                CommonFunctions.FireEvent(this, SearchCanceled);
            }
        }

        #endregion
    }
}
