using System;
using System.Windows.Forms;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// Shown while a closing document is being unlocked on another thread; closes when the unlock ends,
    /// or when the user chooses to exit without unlocking
    /// </summary>
    public class UnlockingMessageBox : BoxMessageBox
    {
        #region Types

        /// <summary>
        /// How the dialog ended
        /// </summary>
        public enum Result
        {
            /// <summary>
            /// The unlock ended before the user cancelled
            /// </summary>
            Unlocked,

            /// <summary>
            /// The user chose to exit without unlocking
            /// </summary>
            Cancel
        }

        #endregion

        #region Fields

        private readonly object _resultLock = new object();
        private Result? _result;

        #endregion

        #region Constructor

        public UnlockingMessageBox() : base("ApplicationName")
        {
            AddButton("UnlockingExitWithoutUnlockingButton", DialogResult.Cancel);
            FormClosed += (s, e) => SetResult(Result.Cancel);
            Shown += (s, e) =>
            {
                if (FinalResult() == Result.Unlocked)
                    Close();
            };
        }

        #endregion

        #region Properties

        /// <summary>
        /// Always false: OnUnlockSuccedded passes itself to the dialog's thread, so callers call it directly
        /// (Mono keeps answering true for the dialog's thread after the window is gone, and Invoke then throws)
        /// </summary>
        public new bool InvokeRequired
        {
            get { return false; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called when the unlock has ended; closes the dialog if it is showing. May be called from any thread.
        /// </summary>
        public void OnUnlockSuccedded()
        {
            Logging.LogInfo("Unlock ended");
            SetResult(Result.Unlocked);
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    if (base.InvokeRequired)
                        BeginInvoke(new MethodInvoker(Close));
                    else
                        Close();
                }
            }
            catch (InvalidOperationException)
            {
                // the window went away meanwhile
            }
        }

        /// <summary>
        /// How the dialog ended: Unlocked when the unlock ended first, otherwise Cancel
        /// </summary>
        public Result FinalResult()
        {
            lock (_resultLock)
            {
                return _result ?? Result.Cancel;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Not shown when the unlock has already ended.
        /// </summary>
        protected override DialogResult ShowModal()
        {
            if (FinalResult() == Result.Unlocked)
                return DialogResult.OK;

            return base.ShowModal();
        }

        #endregion

        #region Helper Methods

        private void SetResult(Result result)
        {
            lock (_resultLock)
            {
                if (_result == null)
                    _result = result;
            }
        }

        #endregion
    }
}
