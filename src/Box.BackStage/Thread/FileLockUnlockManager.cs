/*
 * Keeps the client's record of the active Box file's lock in step with the server, auto-locks each
 * newly opened file for thirty minutes, renews that lock before it runs out, and unlocks the file
 * when its document is closed. Server events, document changes and new file info from the client
 * service all end in SetCurrentBoxFileAndRaiseEvent, which stores the file and raises
 * OnLockStatusChanged when the lock owner changes. _autoLockStatus gates auto locking: a manual
 * lock or unlock turns it off until another file becomes active. Server calls run on worker
 * threads, and two monitors serialize lock refreshes and auto lock against the unlock on close.
 */
using System;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.Backstage;
using Box.GlobalLibrary;
using Timer = System.Timers.Timer;

namespace Box.Backstage.Managers
{
    public class FileLockUnlockManager
    {
        /// <summary>
        /// Lets the unlock thread run the dialog's OnUnlockSuccedded through Invoke on the thread
        /// that owns the dialog.
        /// </summary>
        private delegate void OnUnlockSucceddedDelegate();

        /// <summary>
        /// Auto locks are requested with an expiry this far ahead of the time of the request.
        /// </summary>
        private const int AutoLockTime = 30 * 60 * 1000; // 30 min
        /// <summary>
        /// The renewal timer fires one minute before a thirty-minute auto lock expires, so the lock
        /// is renewed while it still holds.
        /// </summary>
        private const int AutoLockRefreshTimerTimeout = AutoLockTime - 60 * 1000; // 29 min

        private Timer _autoLockTimer;
        private Timer _unlockingTimer;
        /// <summary>
        /// Held around each server refresh so that concurrent refreshes run one after another.
        /// </summary>
        private readonly object _refreshLockInfoLock;
        /// <summary>
        /// Held by auto lock and by the unlock on close, so neither of them can run while the other
        /// is halfway done.
        /// </summary>
        private readonly object _autoLockDocumentLock;

        /// <summary>
        /// Raised when the lock owner id changes, and again after every auto lock attempt, whether
        /// it succeeded or not.
        /// </summary>
        public EventHandler OnLockStatusChanged;
        /// <summary>
        /// Decides whether AutoLockDocument may lock; only None and AutoLocked let it proceed.
        /// </summary>
        private AutoLockStatus _autoLockStatus;

        /// <summary>
        /// Set to true only when the user cancels the unlocking dialog; each call to
        /// OnDocumentBeingClosed resets it to false.
        /// </summary>
        public bool UserCancelledClose { get; private set; }

        public bool IsAutoLocked
        {
            get
            {
                return _autoLockStatus == AutoLockStatus.AutoLocked;
            }
        }

        /// <summary>
        /// The file that the document-changed handler last auto-locked, compared by Id so that a
        /// repeated change event for the same file does nothing.
        /// </summary>
        private BoxFile LastAutoLockedBoxFile { get; set; }
        /// <summary>
        /// The latest server copy of the active file; its Lock is null when the file is unlocked.
        /// </summary>
        private BoxFile CurrentBoxFile { get; set; }

        private string CurrentBoxFileLockedByUserId
        {
            get 
            {  
                return (null == CurrentBoxFileLockedBy) ? null : CurrentBoxFileLockedBy.Id; 
            }
        }

        public BoxUser CurrentBoxFileLockedBy
        {
            get
            {
                // Null when no file is known or the file has no lock, so callers can treat both
                // cases the same way.
                return (null == CurrentBoxFile || null == CurrentBoxFile.Lock) ? null : CurrentBoxFile.Lock.CreatedBy;
            }
        }

        public bool IsFileLocked
        {
            get
            {
                return null != CurrentBoxFile && null != CurrentBoxFile.Lock;
            }
        }

        public FileLockUnlockManager()
        {
            _refreshLockInfoLock = new object();
            _autoLockDocumentLock = new object();
            _autoLockStatus = AutoLockStatus.None;
            LastAutoLockedBoxFile = null;
           
            EventsManager.EventsReceived += (s, e) => RefreshLockInformation();

            // Auto locking starts only when the file Id really changes: with last Id "A" and
            // active Id "A" nothing happens, but switching to "B" resets the status and locks "B".
            FileViewManager.DocumentChanged += (s, e) =>
                                                   {
                                                       Logging.LogInfo("Document Changed. Current document: {0}", 
                                                           CommonFunctions.FullDocumentName());

                                                       BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();

                                                       if (activeBoxFile != null && (LastAutoLockedBoxFile == null || activeBoxFile.Id != LastAutoLockedBoxFile.Id))
                                                       {
                                                           // this is a new file, auto lock it.
                                                           Logging.LogInfo("File is really changed from {0} to {1}", 
                                                               LastAutoLockedBoxFile == null ? "null" : LastAutoLockedBoxFile.Id, activeBoxFile.Id);
                                                           LastAutoLockedBoxFile = activeBoxFile;
                                                           _autoLockStatus = AutoLockStatus.None;  // this is a new file, reset auto lock status
                                                           // An unlock dialog that is still pending for the
                                                           // previous file must not appear once another file is
                                                           // active.
                                                           CancelUnlockingTimer(); // cancel unlocker timer if current file is changed.
                                                           AutoLockDocument();
                                                       }
                                                       else if (activeBoxFile == null)
                                                       {
                                                           // not a box file, clear manager box file info.
                                                           _autoLockStatus = AutoLockStatus.None;
                                                           // Clearing this means that returning to the same Box
                                                           // file later counts as a new file and is auto-locked
                                                           // again.
                                                           LastAutoLockedBoxFile = null;
                                                           CancelUnlockingTimer();
                                                       }
                                                   }; 

            // Event arguments that are not FileEventArgs are ignored.
            ClientService.NewFileInfoAvailable += (s, e) =>
                                                  {
                                                      FileEventArgs fileEventArgs = e as FileEventArgs;
                                                      if (null != fileEventArgs)
                                                      {
                                                          BoxFile file = fileEventArgs.File;
                                                          SetCurrentBoxFileAndRaiseEvent(file);
                                                      }
                                                  };
        }

        /// <summary>
        /// check whether the file is locked by the current user.
        /// </summary>
        /// <returns>true if current user is file lock owner; otherwise, false</returns>
        public bool IsLockedByCurrentUser()
        {
            // Lock owner ids are compared without regard to case; when the file has no lock the
            // owner id is null and the result is false.
            string currentUserId = LoginViewManager.AuthenticatedUser().Id;
            return currentUserId.Equals(CurrentBoxFileLockedByUserId, StringComparison.InvariantCultureIgnoreCase);
        }

        public void Lock()
        {
            // Runs without waiting on a worker thread; failures are reported to the user through
            // HandleLockUnlockFailure dialogs instead of a return value.
            ThreadPool.QueueUserWorkItem(state => LockSync());
        }

        /// <summary>
        /// Returns false without showing any dialog when no Box file is active; a null expiresAt is
        /// passed on to the client service as it is.
        /// </summary>
        public bool LockSync(DateTime? expiresAt = null)
        {
            try
            {
                BoxFile file = FileViewManager.CurrentActiveBoxFile();
                if (null != file)
                {
                    IBoxResponse<BoxFile> response = ClientService.Lock(file.Id, expiresAt);
                    // The response is stored right away so the UI updates before the follow-up
                    // refresh reads the server again.
                    SetCurrentBoxFileAndRaiseEvent(response.ResponseObject);

                    // refresh lock information after operation done. this will be synchronize server side lock info and this client lock info
                    ThreadPool.QueueUserWorkItem(state => RefreshLockInformation());
                    Logging.LogDebug("File successfully locked");
                    // When AutoLockDocument is the caller, it replaces this value with AutoLocked
                    // or AutoLockError once the call returns.
                    _autoLockStatus = AutoLockStatus.Manual; // Manual lock takes over
                    return true;
                }
            }
            catch (Exception ex)
            {
                HandleLockUnlockFailure(ex, CommonFunctions.GetString("LockActionName"));
            }
            return false;
        }

        public void Unlock()
        {
            ThreadPool.QueueUserWorkItem(state => UnlockSync());
        }

        /// <summary>
        /// When no id is given, the active Box file's id is used, so a caller that passes none
        /// needs a Box file to be open.
        /// </summary>
        public bool UnlockSync(string fileId = null)
        {
            try
            {
                if (null == fileId)
                {
                    fileId = FileViewManager.CurrentActiveBoxFile().Id;
                }

                IBoxResponse<BoxFile> response = ClientService.Unlock(fileId);
                SetCurrentBoxFileAndRaiseEvent(response.ResponseObject);

                // refresh lock information after operation done. this will be synchronize server side lock info and this client lock info
                ThreadPool.QueueUserWorkItem(state => RefreshLockInformation());
                Logging.LogDebug("File successfully unlocked");
                // The close-time unlock sets this back to None after a success, so auto locking
                // can resume on that file.
                _autoLockStatus = AutoLockStatus.Manual; // Manual unlock takes over
                return true;
            }
            catch (Exception ex)
            {
                HandleLockUnlockFailure(ex, CommonFunctions.GetString("UnlockActionName"));
                return false;
            }
        }

        /// <summary>
        /// Logs the failure, chooses a dialog by the HTTP status of a BoxException and uses the
        /// default dialog for any other exception; it then re-reads the lock from the server so the
        /// client copy is not left stale.
        /// </summary>
        private void HandleLockUnlockFailure(Exception ex, string actionName)
        {
            Logging.LogException(ex, Logging.GetModuleAndMethodName());
            BoxException bex = ex as BoxException;
            if (bex != null)
            {
                switch (bex.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        Logging.LogError("User is not authorized. Logout.");
                        // An Unauthorized reply ends the session before the dialog asks the user
                        // to sign in again.
                        LoginViewManager.Logout();
                        BoxMessageBox unauthorizedMessageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        unauthorizedMessageBox.ShowDialogWithInvoke("ErrorLockUnlockSignIn", actionName);
                        break;
                    case HttpStatusCode.Forbidden:
                        BoxMessageBox forbiddenMessageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        forbiddenMessageBox.ShowDialogWithInvoke("ErrorLockUnlockForbidden", actionName);
                        break;
                    case HttpStatusCode.NotFound:
                        BoxMessageBox notFoundMessageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        notFoundMessageBox.ShowDialogWithInvoke("ErrorLockUnlockNotFound", actionName);
                        break;
                    default:
                        BoxMessageBox defaultMessageBox = new BoxMessageBox(MessageBoxButtons.OK);
                        defaultMessageBox.ShowDialogWithInvoke("ErrorLockUnlockDefault", actionName);
                        break;
                }
            }
            else // Can't cast to BoxException. Make the default prompt box be shown.
            {
                BoxMessageBox defaultMessageBox = new BoxMessageBox(MessageBoxButtons.OK);
                defaultMessageBox.ShowDialogWithInvoke("ErrorLockUnlockDefault", actionName);
            }

            // refresh lock information after operation failure. this will be synchronize server side lock info and this client lock info
            RefreshLockInformation(); // any client call exception will be handled inside this method.
        }
        
        /// <summary>
        /// Returns at once and leaves the server call to a worker; with no active Box file it
        /// clears CurrentBoxFile directly, and that path raises no OnLockStatusChanged.
        /// </summary>
        private void RefreshLockInformation()
        {
            BoxFile file = FileViewManager.CurrentActiveBoxFile();
            if (null != file)
            {
                ThreadPool.QueueUserWorkItem(state => RefreshLockInformationSync());
            }
            else
            {
                CurrentBoxFile = null;
            }
        }

        /// <summary>
        /// Blocks the calling thread for the whole server round trip; errors are only logged, so a
        /// failed refresh leaves the previous lock information in place.
        /// </summary>
        public void RefreshLockInformationSync()
        {
            try
            {
                lock (_refreshLockInfoLock) // synchronize to avoid run multiple times concurrently
                {
                    BoxFile file = FileViewManager.CurrentActiveBoxFile();
                    // The active file is read again inside the monitor, because it may have
                    // changed since the refresh was queued.
                    SetCurrentBoxFileAndRaiseEvent(ClientService.GetFileInformation(file.Id).ResponseObject);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        #region Auto Lock

        /// <summary>
        /// Only a change in the owner id raises the event, compared without regard to case: a
        /// change from null to "123" raises it, while a new copy that keeps owner "123" with a
        /// later expiry does not.
        /// </summary>
        private void SetCurrentBoxFileAndRaiseEvent(BoxFile file)
        {
            string oldLockedBy = CurrentBoxFileLockedByUserId;
            CurrentBoxFile = file;
            if (!string.Equals(oldLockedBy, CurrentBoxFileLockedByUserId, StringComparison.InvariantCultureIgnoreCase))
            {
                CommonFunctions.FireEvent(this, OnLockStatusChanged);
            }
        }

        /// <summary>
        /// Stops the renewal timer first, so that after this call a timer runs only if this lock
        /// attempt succeeds; a failed attempt or a Manual status therefore ends renewal.
        /// </summary>
        private void AutoLockDocument()
        {
            Logging.LogDebug("AutoLockDocument");
            CancelAutoRefreshTimer();

            BoxFile file = FileViewManager.CurrentActiveBoxFile();
            if (null != file)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // Reads the server state before deciding, so IsFileLocked and the expiry
                    // reflect any change made by another user or another client.
                    RefreshLockInformationSync();
                    lock (_autoLockDocumentLock)
                    {
                        if (_autoLockStatus == AutoLockStatus.None || _autoLockStatus == AutoLockStatus.AutoLocked)
                        {
                            // Locks when the file is unlocked, or when it is locked by this user
                            // with less than thirty minutes left: a renewal at twenty-nine minutes
                            // sees one minute left and locks again. A lock held by another user
                            // gives false for both checks and is left alone.
                            if (!IsFileLocked || IsLockNearExpiry())
                            {
                                Logging.LogInfo("Attempting to lock file");
                                bool success = LockSync(DateTime.Now.AddMilliseconds(AutoLockTime));
                                if (success)
                                {
                                    Logging.LogDebug("File successfully auto locked");
                                    _autoLockStatus = AutoLockStatus.AutoLocked; // indicate auto lock has been completed.
                                    StartAutoLockTimer();
                                }
                                else
                                {
                                    _autoLockStatus = AutoLockStatus.AutoLockError;
                                    Logging.LogDebug("Auto locking failed");
                                }
                                CommonFunctions.FireEvent(this, OnLockStatusChanged); // No matter success or not, notify client refresh state.
                            }
                            else
                            {
                                Logging.LogDebug("File is locked and the lock is not near expiry");
                            }
                        }
                        else
                        {
                            Logging.LogDebug("File is locked and the lock is not near expiry");
                        }
                    }
                });
            }
            else
            {
                Logging.LogDebug("Current file is not a Box file");
            }       
        }

        /// <summary>
        /// Closing the timer and setting the field to null lets StartAutoLockTimer and
        /// AutoLockDocument call this more than once.
        /// </summary>
        private void CancelAutoRefreshTimer()
        {
            if (null != _autoLockTimer)
            {
                Logging.LogInfo("Cancel auto lock timer");
                _autoLockTimer.Close();
                _autoLockTimer = null;
            }
        }

        private void StartAutoLockTimer()
        {
            CancelAutoRefreshTimer();
            Logging.LogInfo("Start auto lock timer");
            // Each firing runs AutoLockDocument, which closes this timer and starts a new one only
            // if it locks again.
            _autoLockTimer = new Timer(AutoLockRefreshTimerTimeout);
            _autoLockTimer.Elapsed += (s, e) =>
                                          {
                                              Logging.LogInfo("Auto lock timer expired. Current document: {0}",
                                                  CommonFunctions.FullDocumentName());
                                              AutoLockDocument();
                                          };
            _autoLockTimer.Start();
        }
        #endregion

        #region Auto Unlock

        // return true if current document should be closed; otherwise, return false
        public bool OnDocumentBeingClosed()
        {
            // Unlocks only a lock held by this user that expires within thirty minutes; a lock
            // with no expiry or one held by another user is kept, and the method returns false.
            Logging.LogDebug("OnDocumentBeingClosed");
            UserCancelledClose = false;
            BoxFile currentFile = FileViewManager.CurrentActiveBoxFile();
            if (null != currentFile && IsFileLocked && IsLockNearExpiry())
            {
                // The unlocking dialog appears only if the unlock takes longer than this, because
                // a finished unlock cancels the timer first.
                const int timerTimeout = 3000; // 3 sec
                UnlockingMessageBox unlockingMessage = new UnlockingMessageBox();
                // A dedicated thread holds _autoLockDocumentLock, so an auto lock already running
                // finishes before the unlock starts.
                Thread unlockThread = new Thread(() =>
                            {
                                lock (_autoLockDocumentLock)
                                {
                                    Logging.LogInfo("Attempt to unlock file");
                                    bool sucess = UnlockSync(currentFile.Id);
                                    if (sucess)
                                    {
                                        _autoLockStatus = AutoLockStatus.None; // reset unlock status to none after unlock current file
                                    }

                                    // The dialog may belong to another thread, so closing it is
                                    // marshalled there whenever Invoke is required.
                                    if (unlockingMessage.InvokeRequired)
                                    {
                                        OnUnlockSucceddedDelegate unlockHandler =
                                            new OnUnlockSucceddedDelegate(unlockingMessage.OnUnlockSuccedded); // let closing dialog in dialog's thread 
                                        unlockingMessage.Invoke(unlockHandler);
                                    }
                                    else 
                                    {
                                        unlockingMessage.OnUnlockSuccedded();
                                    }

                                    // If the unlock finished within three seconds, this stops the
                                    // dialog from appearing; if the timer has already fired, its
                                    // handler has already cleared the field and this call does
                                    // nothing.
                                    CancelUnlockingTimer();
                                    CommonFunctions.ReleaseClosingDocumentSemaphore();
                                }
                            });
                unlockThread.Start();

                // Stored in the field so that a file change, or the unlock thread, can cancel the
                // dialog before it is shown.
                _unlockingTimer = new Timer(timerTimeout);
                _unlockingTimer.Elapsed += (s, e) =>
                                               {
                                                   ((Timer)s).Close();
                                                   // Clears the field only while it still holds this
                                                   // timer, so a timer that replaced it stays in place.
                                                   Interlocked.CompareExchange(ref _unlockingTimer, null, (Timer)s);
                                                   unlockingMessage.ShowDialogWithInvoke("Unlocking", currentFile.Name);

                                                   // Cancelling keeps the document open and runs auto
                                                   // lock again, which locks the file again if the
                                                   // unlock already went through.
                                                   if (unlockingMessage.FinalResult() == UnlockingMessageBox.Result.Cancel)
                                                   {
                                                       Logging.LogInfo("User clicked cancel on auto unlock dialog. cancel unlock operation");
                                                       // user clicked cancel button, continue with auto lock
                                                       AutoLockDocument();
                                                       UserCancelledClose = true;
                                                   }

                                                   CommonFunctions.ReleaseClosingDocumentSemaphore(); 
                                               };
                _unlockingTimer.Start();
                return true;
            }
            else
            {
                Logging.LogDebug("File is either not a box file or not auto locked");
            }
            return false;
        }

        /// <summary>
        /// Takes the timer out of the field in one atomic step, so when this races with the elapsed
        /// handler the timer is closed just once.
        /// </summary>
        private void CancelUnlockingTimer()
        {
            Interlocked.Exchange(ref _unlockingTimer, null)?.Close();
        }

        /// <summary>
        /// Determine whether or not the lock is near expiry.
        /// </summary>
        /// <returns> True if file is locked by current user and the lock expires within the auto lock time; otherwise false. </returns>
        private bool IsLockNearExpiry()
        {
            if (IsLockedByCurrentUser() && CurrentBoxFile.Lock.ExpiresAt != null)
            {
                return CurrentBoxFile.Lock.ExpiresAt < DateTime.Now.AddMilliseconds(AutoLockTime);
            }
            return false;
        }

        #endregion

        #region properties
        /// <summary>
        /// None means the file has not been handled yet or was unlocked on close; AutoLocked and
        /// AutoLockError record the result of the last auto lock; Manual means the user locked or
        /// unlocked the file, which stops auto locking until another file becomes active.
        /// </summary>
        private enum AutoLockStatus
        {
            None,
            AutoLocked,
            AutoLockError,
            Manual
        }

        /// <summary>
        /// The services are fetched from the locator on every access; no instance is cached.
        /// </summary>
        private static BoxClientService ClientService { get { return ServiceLocator.Instance.GetService<BoxClientService>(); } }
        private static FileViewManager FileViewManager { get { return ServiceLocator.Instance.GetService<FileViewManager>(); } }
        private static EventsManager EventsManager { get { return ServiceLocator.Instance.GetService<EventsManager>(); } }
        private static LoginViewManager LoginViewManager { get { return ServiceLocator.Instance.GetService<LoginViewManager>(); } }
        #endregion
    }
}
