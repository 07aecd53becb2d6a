/*
 * Supplies the Office ribbon and backstage for the Box add-in: it returns the ribbon XML that
 * matches the host Office version and answers the callbacks that XML names for visibility, labels,
 * images, tooltips and button actions. Every getter reads the current state of managers that are
 * looked up through ServiceLocator on each access, so the answers follow whatever those managers
 * hold when Office asks. The only local state is the ribbon handle and three view flags, plus a
 * timer that clears the copy confirmation after two seconds. Office calls GetCustomUI and then
 * Ribbon_Load, which stores the handle that Initialize's event handlers and the other refresh
 * calls pass to CommonFunctions.InvalidateRibbon. Action handlers log and rethrow their
 * exceptions, while the two background handlers only write them to the console.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.ComponentModel.Design;
using System.Reflection;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Ribbon
{
    /// <summary>
    /// Represents the ribbon and backstage of the add-in
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BoxRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Handle passed to every InvalidateRibbon call; it stays null until Office invokes
        /// Ribbon_Load.
        /// </summary>
        private IRibbonUI _ribbon;
        /// <summary>
        /// Expanded or collapsed state of the advanced share options; ShowAdvancedFeatures flips
        /// it, while OnShow and ResetBackstage set it back to false.
        /// </summary>
        private bool _showAdvancedSharingFeatures;
        /// <summary>
        /// Expanded or collapsed state of the account details; AccountDetailsToggle flips it, and
        /// OnShow and ResetBackstage clear it.
        /// </summary>
        private bool _showAdvancedAccountFeatures;
        /// <summary>
        /// True from a copy of the shared link until the clipboard timer fires;
        /// CopyToClipBoardConfirmation returns it.
        /// </summary>
        private bool _showClipboardConfirmation;
        /// <summary>
        /// Timer for the most recent copy; each copy closes the previous one and replaces it.
        /// </summary>
        private System.Timers.Timer _clipboardTimer;

        /// <summary>
        /// Wires up the event handlers for the managers used for updating the ribbon
        /// </summary>
        public void Initialize()
        {
            // Each handler re-reads _ribbon when its event fires, so events raised after
            // Ribbon_Load refresh the ribbon even if Initialize ran first.
            try
            {
                // Login, logout and a finished recents refresh all collapse the expanded sections
                // through ResetBackstage, so a new session does not inherit the previous view
                // state.
                RecentsViewManager.RecentsRefreshCompleted += ResetBackstage;

                LoginViewManager.UserLoggedOut += ResetBackstage;

                LoginViewManager.UserLoggedIn += ResetBackstage;

                // These anonymous delegates capture this and only request a refresh; the getters
                // then read the changed manager state.
                ShareViewManager.SharedLinkModified += delegate { CommonFunctions.InvalidateRibbon(_ribbon); };

                FileViewManager.FileTransferCompleted += delegate { CommonFunctions.InvalidateRibbon(_ribbon); };

                FileViewManager.DocumentChanged += delegate { CommonFunctions.InvalidateRibbon(_ribbon); };

                FileViewManager.BoxFilesListChanged += delegate { CommonFunctions.InvalidateRibbon(_ribbon); };

                FileLockUnlockManager.OnLockStatusChanged += delegate { CommonFunctions.InvalidateRibbon(_ribbon); };

                // Refresh once after wiring; _ribbon is whatever Ribbon_Load has set by this
                // point.
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                // A bare throw rethrows the same exception with its original stack after logging;
                // every action handler below uses this pattern.
                throw;
            }
        }

        /// <summary>
        /// Loads the ribbon xml from the embedded resources, selecting the correct one based on Office Version
        /// </summary>
        /// <param name="ribbonId"></param>
        /// <returns>the contents of the appropriate xml file</returns>
        public string GetCustomUI(string ribbonId)
        {
            // The application name becomes part of the resource path, so one class can serve
            // several hosts as long as each embeds its own XML.
            var appName = CommonFunctions.AppName();
            string ribbonResourceName;
            // Version "14.0" uses the 2010 layout. "15.0" and "16.0" share the standard layout.
            // Any other version is logged and rejected with NotImplementedException.
            if (CommonFunctions.AppVersion().Equals("14.0"))
            {
                ribbonResourceName = "BoxRibbon2010";
            }
            else if (CommonFunctions.AppVersion().Equals("15.0") ||
                     CommonFunctions.AppVersion().Equals("16.0"))
            {
                ribbonResourceName = "BoxRibbon";
            }
            else
            {
                var exception = new NotImplementedException(string.Format("Version {0} of office is not supported",
                    CommonFunctions.AppVersion()));
                Logging.LogException(exception, Logging.GetModuleAndMethodName());
                throw exception;
            }

            // For example, if AppName returned "PowerPoint" on version "16.0", this builds
            // "Box.PowerPoint.AddIn.Ribbon.BoxRibbon.xml". The ribbonId argument plays no part in
            // the choice.
            var resourceName = string.Format("Box.{0}.AddIn.Ribbon.{1}.xml", appName, ribbonResourceName);
            // Returns null when no embedded resource matches the name (see GetResourceText).
            return GetResourceText(resourceName);
        }

        /// <summary>
        /// Office's onLoad callback; the handle is kept for all later refresh requests.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUi)
        {
            _ribbon = ribbonUi;
        }

        /// <summary>
        /// Clears Ribbon viewstate between each login
        /// </summary>
        private void ResetBackstage(object sender, EventArgs e)
        {
            // Runs from manager events, so a failure here is written to the console and not
            // rethrown into the raiser.
            try
            {
                _showAdvancedSharingFeatures = false;
                _showAdvancedAccountFeatures = false;
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Wires up additional behavior when the plugin Ribbon is displayed on the Menu Bar
        /// </summary>
        public void OnShow(object contextObject)
        {
            // Collapses both sections, then starts fetches of the shared link and recents so the
            // backstage shows current data. Refreshing last makes the getters read the reset
            // flags.
            try
            {
                _showAdvancedSharingFeatures = false;
                _showAdvancedAccountFeatures = false;

                ShareViewManager.FetchSharedLink();
                RecentsViewManager.FetchRecents();
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Determines visibility of both the Recent Files and Recent Folders buttons on the dynamic menu
        /// Displays based on number of recents available
        /// </summary>
        public bool RecentFileFolder_GetVisible(IRibbonControl ribbonControl)
        {
            // Ids follow "prefix_N" (see GetControlId). For "RecentFile_3" the button shows only
            // when there are at least four recent files. Any id without "File" in it is checked
            // against the folder list.
            var controlId = GetControlId(ribbonControl);
            return ribbonControl.Id.Contains("File")
                ? RecentsViewManager.RecentFiles.Count > controlId
                : RecentsViewManager.RecentFolders.Count > controlId;
        }

        /// <summary>
        /// Styles the button name as appropriate on the Recent Files dynamic menu
        /// </summary>
        /// <returns>button label</returns>
        public string RecentFile_GetLabel(IRibbonControl ribbonControl)
        {
            // Returns an empty label when the index is past the end of the list or the entry has
            // no name.
            int controlId = GetControlId(ribbonControl);
            if (RecentsViewManager.RecentFiles.Count > controlId &&
                !string.IsNullOrEmpty(RecentsViewManager.RecentFiles[controlId].Name))
            {
                return RecentsViewManager.RecentFiles[controlId].Name;
            }
            return string.Empty;
        }

        public string RecentFolder_GetLabel(IRibbonControl ribbonControl)
        {
            // Same rule as RecentFile_GetLabel, but applied to the recent folders list.
            int controlId = GetControlId(ribbonControl);
            if (RecentsViewManager.RecentFolders.Count > controlId &&
                !string.IsNullOrEmpty(RecentsViewManager.RecentFolders[controlId].Name))
            {
                return RecentsViewManager.RecentFolders[controlId].Name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Enables the Recent Files menu if the user is authenticated and there are recent files
        /// </summary>
        public bool RecentFilesGroup_GetVisible(IRibbonControl ribbonControl)
        {
            // Needs both a signed-in user and at least one recent file; an empty list hides the
            // whole menu.
            return UserIsAuthenticated() && RecentsViewManager.RecentFiles.Count > 0;
        }

        /// <summary>
        /// Enables the Recent Folders menu if the user is authenticated and there are recent Folders
        /// </summary>
        public bool RecentFoldersGroup_GetVisible(IRibbonControl ribbonControl)
        {
            // Same rule as RecentFilesGroup_GetVisible, but for recent folders.
            return UserIsAuthenticated() && RecentsViewManager.RecentFolders.Count > 0;
        }

        /// <summary>
        /// Downloads and opens the selected recent file
        /// </summary>
        public void RecentFile_Click(IRibbonControl ribbonControl)
        {
            try
            {
                // The index is not range-checked here; it relies on RecentFileFolder_GetVisible
                // showing only buttons whose index falls within the list.
                int controlId = GetControlId(ribbonControl);
                // The file is queued first and the queue is processed after; the false argument is
                // passed through to ProcessDownloads unchanged.
                FileViewManager.QueueDownload(RecentsViewManager.RecentFiles[controlId] as BoxFile, null, null);
                FileViewManager.ProcessDownloads(false);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        public void OpenRecentFolder_Click(IRibbonControl ribbonControl)
        {
            try
            {
                int controlId = GetControlId(ribbonControl);
                // Opens the file picker at the chosen recent folder's Id, where OpenFromBox_Click
                // passes null instead.
                FilePickerManager.ShowOpenFilePicker(RecentsViewManager.RecentFolders[controlId].Id);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        public void SaveRecentFolder_Click(IRibbonControl ribbonControl)
        {
            try
            {
                int controlId = GetControlId(ribbonControl);
                // Save picker starting at the chosen recent folder; the two false flags match the
                // ones SaveToBox_Click passes.
                FilePickerManager.ShowSaveFilePicker(RecentsViewManager.RecentFolders[controlId].Id, false, false);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves File's Screentip from memory
        /// </summary>
        /// <returns>Parent Folder string</returns>
        public string GetFilesScreenTip(IRibbonControl ribbonControl)
        {
            // Returns the breadcrumb path of the file's parent folders, or an empty string when
            // the index is out of range.
            int controlId = GetControlId(ribbonControl);
            return RecentsViewManager.RecentFiles.Count > controlId
                ? GetPathCollection(RecentsViewManager.RecentFiles[controlId])
                : string.Empty;
        }

        /// <summary>
        /// Retrieves both the Files and Folders Screentip from memory
        /// </summary>
        /// <returns>Parent Folder string</returns>
        public string GetScreenTip(IRibbonControl ribbonControl)
        {
            // Chooses the list the same way RecentFileFolder_GetVisible does, so a single callback
            // serves both file and folder buttons.
            var entries = ribbonControl.Id.Contains("File")
                ? RecentsViewManager.RecentFiles
                : RecentsViewManager.RecentFolders;
            int controlId = GetControlId(ribbonControl);

            return entries.Count > controlId
                ? GetPathCollection(entries[controlId])
                : string.Empty;
        }

        /// <summary>
        /// Based on naming convention of the recents related buttons to infer an ID
        /// </summary>
        /// <param name="ribbonControl"></param>
        /// <returns></returns>
        private int GetControlId(IRibbonControl ribbonControl)
        {
            // The id must contain an underscore. The segment after the first underscore is parsed,
            // so "RecentFolder_2_x" yields 2. A segment that isn't numeric yields 0, because
            // TryParse leaves index at 0 on failure.
            string[] splitId = ribbonControl.Id.Split('_');
            int index;
            int.TryParse(splitId[1], out index);
            return index;
        }

        /// <summary>
        /// Shows the file picker for opening a file from Box
        /// </summary>
        public void OpenFromBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on open from box");
                // A null folder Id leaves the starting location to the picker.
                FilePickerManager.ShowOpenFilePicker(null);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Saves the open document to Box
        /// </summary>
        public void SaveToBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on Save to box");
                FilePickerManager.ShowSaveFilePicker(null, false, false);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Views the active Box document within the browser
        /// </summary>
        public void ViewOnBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on view on box");
                FileViewManager.ViewOnBox();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Locks or unlocks the active Box document
        /// </summary>
        public void LockUnlock_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on Lock/Unlock");
                // Acts on the current lock state: a locked file is unlocked and an unlocked one is
                // locked. LockUnlockLabel and LockUnlockImage read the same flag to show the
                // state.
                if (FileLockUnlockManager.IsFileLocked)
                {
                    FileLockUnlockManager.Unlock();
                }
                else
                {
                    FileLockUnlockManager.Lock();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Invokes the default shared link view to create send a shared link from the active Box document
        /// </summary>
        public void ShareFromBox_Click(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on Share from Box");
                // Prompts for sign-in first. The second check lets the share form open only when
                // the login attempt has actually left the user authenticated.
                if (!UserIsAuthenticated())
                {
                    LoginViewManager.Login();
                }

                if (UserIsAuthenticated())
                {
                    // Fetches the shared link before showing the form, so the form opens with the
                    // link's current state.
                    ShareViewManager.FetchSharedLink();
                    ShareViewManager.ShowShareForm();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Controls the visibility of the Open Group
        /// Visible if user is authenticated
        /// </summary>
        public bool OpenControls_GetVisible(IRibbonControl ribbonControl)
        {
            return UserIsAuthenticated();
        }

        public bool BoxFileActions_GetVisible(IRibbonControl ribbonControl)
        {
            // Visible for any open document that has a name, whether or not it came from Box.
            return !string.IsNullOrEmpty(CommonFunctions.FullDocumentName());
        }

        /// <summary>
        /// Controls the visibility of the Save to Box Button
        /// Invisible when Active Document is Box File
        /// </summary>
        public bool SaveToBox_GetVisible(IRibbonControl ribbonControl)
        {
            // The service null check keeps the getter from throwing when ServiceLocator has no
            // FileViewManager. This returns the complement of ViewOnBox_GetVisible when the
            // service exists.
            return FileViewManager != null && !FileViewManager.ActiveDocumentIsBoxFile;
        }

        /// <summary>
        /// Controls the visibility of the View on Box Button
        /// Visible when Active Document is Box File
        /// </summary>
        public bool ViewOnBox_GetVisible(IRibbonControl ribbonControl)
        {
            return FileViewManager != null && FileViewManager.ActiveDocumentIsBoxFile;
        }

        /// <summary>
        /// Follows the same login-then-recheck flow as ShareFromBox_Click. A document that is
        /// already a Box file is saved back in place, and any other document goes through the save
        /// picker.
        /// </summary>
        public void SaveToBox(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Save to box");
                if (!UserIsAuthenticated())
                {
                    LoginViewManager.Login();
                }
                if (UserIsAuthenticated())
                {
                    if (FileViewManager.ActiveDocumentIsBoxFile)
                    {
                        FileViewManager.Save(false);
                    }
                    else
                    {
                        FilePickerManager.ShowSaveFilePicker(null, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// The ref cancelDefault signature is Office's form for a repurposed built-in command, here
        /// the save command.
        /// </summary>
        public void Save(IRibbonControl control, ref bool cancelDefault)
        {
            try
            {
                Logging.LogDebug("User pressed ctrl + s");
                if (FileViewManager.ActiveDocumentIsBoxFile)
                {
                    FileViewManager.Save(false);
                }
                // True suppresses Office's own save only for Box files, which were saved through
                // FileViewManager just above. Local documents keep the built-in save.
                cancelDefault = FileViewManager.ActiveDocumentIsBoxFile;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Shows the sign in controls when the user is not authenticated
        /// </summary>
        public bool LoginGetVisible(IRibbonControl control)
        {
            // The complement of OpenControls_GetVisible, so only one of the sign-in and open
            // groups shows at a time.
            return !UserIsAuthenticated();
        }

        public void OpenSignInClick(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Login");
                LoginViewManager.Login();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// Used to retrieve the shared url
        /// </summary>
        public string GetSharedLink(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            // Returns an empty string when there is no link or the link has no URL.
            // CopyToClipBoard and the link label both rely on this value.
            return (sharedLink != null && !string.IsNullOrEmpty(sharedLink.Url))
                ? sharedLink.Url
                : string.Empty;
        }

        /// <summary>
        /// Enables the Shared link section if the user is authenticated and has a shared link
        /// Otherwise, it renders a restricted view to the user
        /// </summary>
        public bool IsShareLinkAvailable(IRibbonControl control)
        {
            // When signed in, exactly one of IsShareLinkAvailable and ShowCreateSharedLink is
            // true, depending on whether a link exists. When signed out, both are false.
            return UserIsAuthenticated()
                   && ShareViewManager.SharedLink != null;
        }

        /// <summary>
        /// Enables the Create shared link option if the user is authenticated and has no shared link
        /// </summary>
        public bool ShowCreateSharedLink(IRibbonControl control)
        {
            return UserIsAuthenticated()
                   && ShareViewManager.SharedLink == null;
        }

        public void CreateSharedLink(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Generate Shared Link");
                ShareViewManager.GenerateSharedLink();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        public void SharedLinkClick(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Shared Link");
                if (ShareViewManager.SharedLink != null && !string.IsNullOrEmpty(ShareViewManager.SharedLink.Url))
                {
                    // Handing a URL to Process.Start opens it with the system's default handler,
                    // normally the browser.
                    Process.Start(ShareViewManager.SharedLink.Url);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        public void EmailShareLink(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Email Shared Link");
                ShareViewManager.EmailShareLink();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        public void CopyToClipBoard(IRibbonControl ribbonControl)
        {
            try
            {
                Logging.LogDebug("User clicked on copy Shared Link");
                // Closing the old timer stops an earlier copy's timer from clearing the
                // confirmation shown for this copy.
                _clipboardTimer?.Close();
                _clipboardTimer = new System.Timers.Timer(2000);
                _clipboardTimer.Elapsed += _clipboardTimer_Elapsed;
                // When there is no link URL, GetSharedLink returns an empty string, which
                // Clipboard.SetText rejects with an exception. That exception is logged and
                // rethrown before the flag or the timer are touched.
                Clipboard.SetText(GetSharedLink(ribbonControl));
                // The flag is set before the timer starts and before the refresh, so the refresh
                // shows the confirmation and the timer is the only thing that clears it.
                _showClipboardConfirmation = true;
                _clipboardTimer.Enabled = true;
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        private void _clipboardTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Runs on a thread-pool thread, because this timer has no synchronizing object.
                // Closing the sender stops its repeating Elapsed events, so the confirmation is
                // hidden once, about 2000 ms after the copy.
                _showClipboardConfirmation = false;
                ((System.Timers.Timer)sender).Close();
                CommonFunctions.InvalidateRibbon(_ribbon);
            }
            catch (Exception ex)
            {
                // Exceptions stop here because nothing up the timer's call stack would handle
                // them.
                Console.WriteLine(ex);
            }
        }

        public bool CopyToClipBoardConfirmation(IRibbonControl ribbonControl)
        {
            // Drives the visibility of the "copied" confirmation label.
            return _showClipboardConfirmation;
        }

        /// <summary>
        /// Triggers when an item in the access level dropdown is selected
        /// and changes the access of the shared link to the selected level.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="itemId"></param>
        /// <param name="itemIndex"></param>
        public void ShareDropdownChangeAccessClick(IRibbonControl control, string itemId, int itemIndex)
        {
            try
            {
                Logging.LogDebug("User clicked on Change Enterprise Access");
                // Only the item's position is passed on; itemId is ignored. Positions match those
                // that GetShareDropdownItemLabel reads from AllowedAccessLevels.
                ShareViewManager.HandlePermissionChange(itemIndex);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }            
        }

        /// <summary>
        /// Displays what is set as access level in share form in the ribbon drop down
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public int GetShareDropdownSelectedIndex(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            // A link with no effective access is shown as company. When there is no link, the
            // first item (index 0) is selected.
            return (sharedLink != null) 
                    ? ShareViewManager.IndexForAccessLevel(sharedLink.EffectiveAccess ?? BoxSharedLinkAccessType.company)
                    : 0;
        }

        /// <summary>
        /// Counts the number of items in the Access Level drop down based on the allowed access level list
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public int GetShareDropdownItemCount(IRibbonControl control)
        {
            // Returns 0 items when the service or its list is missing, so Office asks for no
            // labels.
            return ShareViewManager != null && ShareViewManager.AllowedAccessLevels != null
                   ? ShareViewManager.AllowedAccessLevels.Count
                   : 0;
        }

        /// <summary>
        /// Gets the label of the access level at the given index of the drop down list
        /// </summary>
        /// <param name="control"></param>
        /// <param name="itemIndex"></param>
        /// <returns></returns>
        public string GetShareDropdownItemLabel(IRibbonControl control, int itemIndex)
        {
            // Office asks only for indices from 0 to one less than GetShareDropdownItemCount, so
            // the index stays within AllowedAccessLevels.
            return ShareViewManager.AllowedAccessLevels[itemIndex].AccessLabel;
        }

        /// <summary>
        /// Enables the permission controls when the shared link access is set to company or collaborators
        /// </summary>
        public bool ChangePermissionEnabled(IRibbonControl control)
        {
            var sharedLink = ShareViewManager.SharedLink;
            // Enabled only for company or collaborators access. Open access, a null access level
            // or a missing link all disable the permission controls.
            return (sharedLink != null) &&
                    (sharedLink.EffectiveAccess == BoxSharedLinkAccessType.company ||
                        sharedLink.EffectiveAccess == BoxSharedLinkAccessType.collaborators);
        }

        /// <summary>
        /// A handler to check and uncheck the can download check box and change the permissions accordingly
        /// </summary>
        /// <param name="control"></param>
        /// <param name="isPressed"></param>
        public void ChangePermissionClick(IRibbonControl control, bool isPressed)
        {
            try
            {
                // Keeps the link's current preview permission and sets only the download
                // permission from the checkbox. This needs a non-null SharedLink, which
                // ChangePermissionEnabled requires before the checkbox can be used.
                var stateOfCanPreviewCheckBox = ShareViewManager.SharedLink.Permissions.CanPreview;
                var permission = new BoxPermission { CanDownload = isPressed, CanPreview = stateOfCanPreviewCheckBox };
                ShareViewManager.ChangePermission(permission);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }        
        }

        /// <summary>
        /// Toggles the check box based on the changed state
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool CanDownloadChecked(IRibbonControl control)
        {
            // The checkbox shows unchecked when there is no link.
            return ShareViewManager.SharedLink != null && ShareViewManager.SharedLink.Permissions.CanDownload;
        }

        /// <summary>
        /// Only called when the User clicks on the link
        /// </summary>
        public void ExpiryDateClick(IRibbonControl control)
        {
            try
            {
                ShareViewManager.ShowDatePicker();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }
        }

        /// <summary>
        /// This link supports the Expiry Date set on the link
        /// </summary>
        /// <returns></returns>
        public bool IsExpiryVisible(IRibbonControl control)
        {
            // Shown only when the link has an expiry (UnsharedAt set). SetExpiryLinkIsVisible is
            // its complement whenever a link exists.
            return ShareViewManager.SharedLink != null && ShareViewManager.SharedLink.UnsharedAt.HasValue;
        }

        /// <summary>
        /// Visible when no expiry date is set on the link
        /// </summary>
        public bool SetExpiryLinkIsVisible(IRibbonControl control)
        {
            return ShareViewManager.SharedLink != null && !ShareViewManager.SharedLink.UnsharedAt.HasValue;
        }

        public void RemoveExpiryClick(IRibbonControl control)
        {
            try
            {
                Logging.LogDebug("User clicked on Remove Expiry");
                ShareViewManager.RemoveUnShareAt();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                throw;
            }        
        }

        /// <summary>
        /// We don't want to show the lengthy Share Options if there is no Shared Link generated
        /// Toggle between seeing the expand and retract options using the value of a button
        /// boolean this function returns.
        /// </summary>
        public bool GetShowAdvancedShareOptions(IRibbonControl control)
        {
            // Even with the toggle on, the options stay hidden until a link exists. The flag
            // itself keeps its value.
            return ShareViewManager.SharedLink != null && _showAdvancedSharingFeatures;
        }

        /// <summary>
        /// Toggles between expanded and contracted view of share options below access section
        /// on the Ribbon
        /// </summary>
        public void ShowAdvancedFeatures(IRibbonControl control)
        {
            // The flag is flipped, then a refresh makes GetShowAdvancedShareOptions return the new
            // value.
            _showAdvancedSharingFeatures = !_showAdvancedSharingFeatures;
            CommonFunctions.InvalidateRibbon(_ribbon);
        }
        
        public void AccountDetailsToggle(IRibbonControl control)
        {
            _showAdvancedAccountFeatures = !_showAdvancedAccountFeatures;
            CommonFunctions.InvalidateRibbon(_ribbon);
        }

        public bool AccountExpandVisible(IRibbonControl control)
        {
            // When signed in, exactly one of the expand and hide buttons is visible, chosen by
            // _showAdvancedAccountFeatures. When signed out, both are hidden.
            return UserIsAuthenticated() && !_showAdvancedAccountFeatures;
        }

        public bool AccountHideVisible(IRibbonControl control)
        {
            return UserIsAuthenticated() && _showAdvancedAccountFeatures;
        }

        public string GetUserFullName(IRibbonControl control)
        {
            var user = LoginViewManager.AuthenticatedUser();
            // The "SignedInAs" resource is a format string that receives the user's name. Without
            // a user, the "Unavailable" text is shown.
            return (user != null)
                ? string.Format(CommonFunctions.GetString("SignedInAs"), user.Name)
                : CommonFunctions.GetString("Unavailable");
        }

        public string GetUserLogin(IRibbonControl control)
        {
            var user = LoginViewManager.AuthenticatedUser();
            // Same fallback to "Unavailable" as GetUserFullName, but showing the user's login.
            return (user != null) ? user.Login : CommonFunctions.GetString("Unavailable");
        }

        public Bitmap GetAccountAvatar(IRibbonControl control)
        {
            // The image getters each return the resource stored under a fixed key, cast with as,
            // so the result is null when that object is not a Bitmap.
            return CommonFunctions.GetObject("_16_docx") as Bitmap;
        }

        public void SignOut(IRibbonControl control)
        {
            Logging.LogDebug("User clicked on SignOut");
            LoginViewManager.Logout();
        }

        public void LearnMoreUrlClick(IRibbonControl control)
        {
            // Opens the configured Box web address with the default handler. Unlike the action
            // handlers above, this one has no try/catch.
            Process.Start(Constants.BOX_WEB_URL);
        }

        public void SignUpUrlClick(IRibbonControl control)
        {
            Process.Start("https://www.box.com/pricing/");
        }

        public Bitmap GetFileIcon(IRibbonControl control)
        {
            return CommonFunctions.GetObject("_16_docx") as Bitmap;
        }

        public Bitmap GetBrowseButtonIcon(IRibbonControl control)
        {
            return CommonFunctions.GetObject("icon_32") as Bitmap;
        }

        public Bitmap GetFolderIcon(IRibbonControl control)
        {
            return CommonFunctions.GetObject("_16_folder_private") as Bitmap;
        }

        public Bitmap SignInImage_GetImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("signin_illustration") as Bitmap;
        }

        /// <summary>
        /// Coloured Icon for Settings menu
        /// </summary>
        /// <returns></returns>
        public Bitmap SettingsImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("settings") as Bitmap;
        }

        /// <summary>
        /// Coloured Icon for Info Menu
        /// </summary>
        public Bitmap InfoImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("learn_more") as Bitmap;
        }

        /// <summary>
        /// Coloured Icon for Email Share Button
        /// </summary>
        public Bitmap EmailImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("email") as Bitmap;
        }

        public Bitmap ShareImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("share_32") as Bitmap;
        }

        public Bitmap OpenImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("open_32") as Bitmap;
        }

        public Bitmap SaveImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("save_32") as Bitmap;
        }

        public Bitmap LockUnlockImage(IRibbonControl control)
        {
            // The icon follows the current lock state; a missing lock service falls back to the
            // unlocked icon.
            return FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked 
                ? CommonFunctions.GetObject("lock") as Bitmap 
                : CommonFunctions.GetObject("unlock") as Bitmap;
        }

        /// <summary>
        /// Sign In Button Icon
        /// </summary>
        public Bitmap SignInImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("login") as Bitmap;
        }

        public Bitmap BoxImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("icon_32") as Bitmap;
        }

        public Bitmap ShareFromBoxImage(IRibbonControl control)
        {
            return CommonFunctions.GetObject("share_from_box") as Bitmap;
        }

        // Communication Messages displayed as tooltips for Ribbon and Backstage Items

        public string RibbonShareTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonShareTooltip");
        }

        public string RibbonUploadTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonUploadTooltip");
        }

        public string RibbonViewTooltip(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonViewTooltip");
        }

        public string RibbonLockUnlockTooltip(IRibbonControl ribbonControl)
        {
            // Auto-locked files get a dedicated tooltip. Any other locked file formats the locked
            // tooltip with the locking user's name and then their login.
            if (FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked)
            {
                if (FileLockUnlockManager.IsAutoLocked)
                {
                    return CommonFunctions.GetString("RibbonLockedAutoLockedTooltip");
                }
                var lockedBy = FileLockUnlockManager.CurrentBoxFileLockedBy;
                return string.Format(
                    CommonFunctions.GetString("RibbonLockedTooltip"),
                    lockedBy.Name,
                    lockedBy.Login);
            }
            // Also the tooltip used when the lock service cannot be resolved.
            return CommonFunctions.GetString("RibbonUnlockedTooltip");
        }

        // Labels

        public string OpenFromBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonOpenFromBox");
        }
        public string SignInLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSignIn");
        }
        public string ShareLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("Share");
        }
        public string SaveLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("Save");
        }
        public string ViewLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("View");
        }
        public string LockUnlockLabel(IRibbonControl ribbonControl)
        {
            // Uses the same lock-state test as LockUnlockImage, so the label and the icon always
            // agree.
            return FileLockUnlockManager != null && FileLockUnlockManager.IsFileLocked
                       ? CommonFunctions.GetString("RibbonLockedLabel")
                       : CommonFunctions.GetString("RibbonUnlockedLabel");
        }
        public string UseBoxToShareLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonUseBoxToShare");
        }
        public string LearnMoreLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonLearnMore");
        }
        public string SignUpLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSignUp");
        }
        public string RecentFilesLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonRecentFiles");
        }

        public string RecentFoldersLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonRecentFolders");
        }
        public string SettingsLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSettings");
        }
        public string BrowseBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonBrowseBox");
        }
        public string InfoLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonInfoLabel");
        }

        /// <summary>
        /// Display Add-in Version Number in Info Menu
        /// </summary>
        /// <returns>string version value</returns>
        public string VersionLabel(IRibbonControl ribbonControl)
        {
            return string.Format(CommonFunctions.GetString("RibbonVersionLabel"), AssemblyVersion);
        }
        public string SaveToBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSaveToBox");
        }
        public string ShareFromBoxLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonShareFromBox");
        }
        public string ShareALinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonShareALink");
        }
        public string ShareLinkDescriptionLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSharedLinkDescription");
        }
        public string SharedLinkSignUpInfoLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonSharedLinkSignUpInfo");
        }
        public string EnableSharingLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonEnableSharing");
        }
        public string LinkUrlLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonLinkUrl");
        }
        public string CopyLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonCopyLink");
        }
        public string RemoveLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonRemoveLink");
        }
        public string EmailLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonEmailLink");
        }
        public string OpenAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("OpenAccessLabel");
        }
        public string CompanyAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("CompanyAccessLabel");
        }
        public string CollaboratorsAccessLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("CollaboratorsAccessLabel");
        }
        public string RemoveShareLinkLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RemoveLinkLabel");
        }
        public string CanPreviewLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("CanPreviewLabel");
        }
        public string CanDownloadLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("CanDownloadLabel");
        }
        public string SetLinkExpirationLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("SetLinkExpirationLabel");
        }
        public string RemoveExpiryLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RemoveExpiryLabel");
        }
        public string ShowAdvancedFeaturesLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("ShowAdvancedFeaturesLabel");
        }
        public string EditExpiryLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("EditExpiryLabel");
        }
        public string AccountExpandLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("AccountExpand");
        }
        public string AccountHideLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("AccountHide");
        }
        public string SignOutLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("SettingsLogout");
        }

        public string AccessLevelLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("RibbonAccessLevel");
        }

        public string Office2010OpenTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("Office2010OpenTabLabel");
        }

        public string Office2010SaveAsTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("Office2010SaveAsTabLabel");
        }

        public string Office2010ShareTabLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("Office2010ShareTabLabel");
        }

        public string CopiedToClipboardLabel(IRibbonControl ribbonControl)
        {
            return CommonFunctions.GetString("CopiedToClipboardLabel");
        }

        public string LinkExpiresLabel(IRibbonControl ribbonControl)
        {
            var sharedLink = ShareViewManager.SharedLink;

            // The expiry date is formatted with the current culture's short date pattern. Without
            // an expiry, the label is empty.
            return (sharedLink != null && sharedLink.UnsharedAt != null)
                       ? string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"),
                                       sharedLink.UnsharedAt.Value.ToShortDateString())
                       : string.Empty;
        }

        /// <summary>
        /// Shows the save and share tabs only when a document is open
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool ShowSaveShareTab(IRibbonControl control)
        {
            // Shows the tabs whenever CommonFunctions reports an open document.
            return CommonFunctions.IsADocumentOpen();
        }

        private static string AssemblyVersion
        {
            // Reads the version of the assembly that contains this class, which is the add-in
            // itself.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        private static string GetPathCollection(BoxResource resource)
        {
            var pathString = new System.Text.StringBuilder(string.Empty);

            // A resource without a path collection or entries produces an empty screentip.
            if (resource.PathCollection != null && resource.PathCollection.entries != null)
            {
                for (int i = 0; i < resource.PathCollection.entries.Count; i++)
                {
                    var obj = resource.PathCollection.entries[i];
                    // The entry with Id "0" is shown with the localized "AllFiles" text instead of
                    // its name.
                    pathString.Append(obj.Id.Equals("0")
                                              ? CommonFunctions.GetString("AllFiles")
                                              : obj.Name);
                    // A separator goes between entries but not after the last one. For example,
                    // entries ["0", "Projects"] give "<AllFiles text> » Projects"; char 187 is the
                    // » sign.
                    if (i < resource.PathCollection.entries.Count - 1)
                    {
                        string pathSeperator = string.Format(" {0} ", char.ConvertFromUtf32(187));
                        pathString.Append(pathSeperator);
                    }
                }
            }

            return pathString.ToString();
        }

        private bool UserIsAuthenticated()
        {
            // Returns false when the login service cannot be resolved, which hides every control
            // that depends on being signed in.
            return LoginViewManager != null && LoginViewManager.UserIsAuthenticated();
        }

        private static string GetResourceText(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            foreach (var resource in resourceNames)
            {
                // The match ignores case, and the first matching manifest resource is read to the
                // end and returned; when nothing matches, the result is null.
                if (string.Compare(resourceName, resource, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (var resourceReader = new StreamReader(asm.GetManifestResourceStream(resource)))
                    {
                        var result = resourceReader.ReadToEnd();
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// These service properties resolve through ServiceLocator on every access instead of
        /// caching the result, so each getter sees whatever instance is currently registered.
        /// </summary>
        private static RecentsViewManager RecentsViewManager
        {
            get { return ServiceLocator.Instance.GetService<RecentsViewManager>(); }
        }

        private static LoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<LoginViewManager>(); }
        }

        private static FileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<FileViewManager>(); }
        }

        private static FilePickerViewManager FilePickerManager
        {
            get { return ServiceLocator.Instance.GetService<FilePickerViewManager>(); }
        }

        private static ShareViewManager ShareViewManager
        {
            get { return ServiceLocator.Instance.GetService<ShareViewManager>(); }
        }

        private static FileLockUnlockManager FileLockUnlockManager
        {
            get { return ServiceLocator.Instance.GetService<FileLockUnlockManager>(); }
        }
    }
}
