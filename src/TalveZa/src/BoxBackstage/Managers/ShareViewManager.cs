/*
 * Keeps the shared-link state of the file behind the active document and carries out changes to
 * it. The cached file is set by FetchSharedLink on a thread-pool thread and by each successful
 * create or update call, and setting it rebuilds the access levels the UI can offer. Updates go
 * through GetSharedLink or a direct CreateSharedLink call, store the returned file and raise
 * SharedLinkModified so listeners refresh. Update failures go to HandleError, which logs the user
 * out on 401 and shows a message for other errors. Login and logout both clear the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Net;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Internal.JsonFormatters;
using Box.GlobalLibrary;
using static Box.GlobalLibrary.Logging;

namespace Box.Backstage.Managers
{
    public class ShareViewManager : ShareViewManagerBase
    {
        /// <summary>
        /// Null whenever no file is cached, such as after login or logout, while a fetch is
        /// pending, or when the file has no link.
        /// </summary>
        public BoxSharedLink SharedLink => _boxFile?.SharedLink;

        public event EventHandler SharedLinkModified;

        /// <summary>
        /// Rebuilt by the _boxFile setter and null when no file is cached; its positions are the
        /// indexes used by IndexForAccessLevel and HandlePermissionChange.
        /// </summary>
        public List<AccessTypeWithLabel> AllowedAccessLevels;

        /// <summary>
        /// Linear search that returns 0 both for a match at the first entry and when the type is
        /// absent or the list is null.
        /// </summary>
        public int IndexForAccessLevel(BoxSharedLinkAccessType accessType)
        {
            if (AllowedAccessLevels != null)
                for (var i = 0; i < AllowedAccessLevels.Count; i++)
                    if (AllowedAccessLevels[i].AccessType == accessType)
                        return i;
            return 0;
        }

        /// <summary>
        /// indexSelected indexes AllowedAccessLevels, so a file must be cached. The remove entry
        /// triggers a confirmed removal, and choosing the level already in effect sends no request;
        /// SharedLink must be non-null for that comparison.
        /// </summary>
        public void HandlePermissionChange(int indexSelected)
        {
            var accessType = AllowedAccessLevels[indexSelected].AccessType;
            if (accessType == BoxSharedLinkAccessType.remove)
            {
                RemoveSharedLink();
            }
            else if (accessType != SharedLink.EffectiveAccess)
            {
                ChangeAccessType(accessType);
            }
        }

        private BoxFile _boxFileObject;

        /// <summary>
        /// Setting the file rebuilds AllowedAccessLevels in a fixed order: open, company and
        /// collaborators, each only if the file allows it, then remove, which is always last. For
        /// example, a file allowing collaborators and open yields [open, collaborators, remove], so
        /// index 1 is collaborators and index 2 is remove.
        /// </summary>
        private BoxFile _boxFile
        {
            get { return _boxFileObject; }
            set
            {
                _boxFileObject = value;
                if (_boxFileObject == null)
                {
                    AllowedAccessLevels = null;
                    return;
                }

                AllowedAccessLevels = new List<AccessTypeWithLabel>();
                if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.open))
                    AllowedAccessLevels.Add(new AccessTypeWithLabel
                    {
                        AccessType = BoxSharedLinkAccessType.open,
                        AccessLabel = CommonFunctions.GetString("OpenAccessLabel")
                    });
                if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.company))
                    AllowedAccessLevels.Add(new AccessTypeWithLabel
                    {
                        AccessType = BoxSharedLinkAccessType.company,
                        AccessLabel = CommonFunctions.GetString("CompanyAccessLabel")
                    });
                if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.collaborators))
                    AllowedAccessLevels.Add(new AccessTypeWithLabel
                    {
                        AccessType = BoxSharedLinkAccessType.collaborators,
                        AccessLabel = CommonFunctions.GetString("CollaboratorsAccessLabel")
                    });
                AllowedAccessLevels.Add(new AccessTypeWithLabel
                    {AccessType = BoxSharedLinkAccessType.remove,
                        AccessLabel = CommonFunctions.GetString("RemoveLinkLabel")});
            }
        }
        /// <summary>
        /// Each service is looked up in the locator on every access rather than held in a field.
        /// </summary>
        private static LoginViewManager LoginViewManager => ServiceLocator.Instance.GetService<LoginViewManager>();
        private static FilePickerViewManager FilePickerViewManager => ServiceLocator.Instance.GetService<FilePickerViewManager>();
        private static FileViewManager FileViewManager => ServiceLocator.Instance.GetService<FileViewManager>();
        private static Services.BoxClientService ClientService => ServiceLocator.Instance.GetService<Services.BoxClientService>();

        /// <summary>
        /// Login and logout both drop the cached file, so a link fetched under one account is not
        /// shown under the next.
        /// </summary>
        public ShareViewManager()
        {
            LoginViewManager.UserLoggedOut += (s, e) => { _boxFile = null; };
            LoginViewManager.UserLoggedIn += (s, e) => { _boxFile = null; };
        }

        /// <summary>
        /// The cache is cleared synchronously and the lookup then runs on a thread-pool thread.
        /// SharedLinkModified fires from the finally block on success, failure or a file without a
        /// link. If no document is open or it has no backing file, nothing is queued and no event
        /// fires.
        /// </summary>
        public void FetchSharedLink()
        {
            _boxFile = null;
            if (CommonFunctions.IsADocumentOpen())
            {
                var currentActiveBoxFile = FileViewManager.CurrentActiveBoxFile();
                if (currentActiveBoxFile != null)
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            var newBoxFile = ClientService.GetFileInformation(currentActiveBoxFile.Id).ResponseObject;
                            // A file without a shared link is stored as null, so SharedLink and
                            // AllowedAccessLevels both read as empty.
                            _boxFile = newBoxFile?.SharedLink != null
                                ? newBoxFile
                                : null;
                        }
                        catch (BoxException ex)
                        {
                            LogException(ex, GetModuleAndMethodName());
                            // A 401 logs the user out, and a status of 0 is treated as a
                            // connection failure.
                            if (ex.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Log("User is not authorized. Logout.", LogLevel.ERROR);
                                LoginViewManager.Logout();
                            }
                            else if (ex.StatusCode == 0)
                            {
                                Log("Connection problem", LogLevel.ERROR);
                                new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke("ErrorConnection");
                            }
                            else
                            {
                                LogException(ex, GetModuleAndMethodName());
                                new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke("SharingLinkError");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex, GetModuleAndMethodName());
                        }
                        finally
                        {
                            CommonFunctions.FireEvent(this, SharedLinkModified);
                        }
                    });
            }
        }

        /// <summary>
        /// If there is no backing file, the save picker opens instead. If there is a file but no
        /// cached link, one is created with BoxSharedLinkAccessType.None as the access. If a link
        /// already exists, nothing happens and no event fires.
        /// </summary>
        public void GenerateSharedLink()
        {
            var file = FileViewManager.CurrentActiveBoxFile();
            if (file == null)
            {
                FilePickerViewManager.ShowSaveFilePicker(null, true, false);
                return;
            }

            if (SharedLink == null)
            {
                GetSharedLink(file, BoxSharedLinkAccessType.None);
            }
        }

        /// <summary>
        /// Looks for a BoxException in the exception itself or one level down in InnerException. A
        /// 401 logs out, a 403 shows the permission message, and a 400 shows the expiry message
        /// only when an expiry was sent. A 400 without an expiry falls through to the generic
        /// message, chosen by fromRemoveLink. For example, a 400 from ChangeAccessType shows
        /// ErrorCannotGenerateSharedLink. Other exceptions are only logged, and no event is raised
        /// on any failure path.
        /// </summary>
        private void HandleError(Exception exception, bool fromRemoveLink, DateTime? expiry = null)
        {
            var boxException = exception as BoxException ?? (exception.InnerException as BoxException);
            if (boxException != null)
            {
                LogException(boxException, GetModuleAndMethodName());
                if (boxException.StatusCode == HttpStatusCode.Unauthorized)
                {
                    LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                }
                else if (boxException.StatusCode == HttpStatusCode.Forbidden)
                {
                    LogError("User do not have necessary permission for current action.");
                    new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke("SharedLinkForbidden");
                }
                else if (boxException.StatusCode == HttpStatusCode.BadRequest && expiry != null)
                {
                    LogError("Bad request");
                    new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke("SharedLinkExpiryError");
                }
                else if (boxException.StatusCode == 0)
                {
                    LogError("Connection problem");
                    new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke("ErrorConnection");
                }
                else
                {
                    LogError("Unknown error");
                    new BoxMessageBox(MessageBoxButtons.OK).ShowDialogWithInvoke(
                        fromRemoveLink ? "ErrorRemovingSharedLink" : "ErrorCannotGenerateSharedLink");
                }
            }
            else LogException(exception, GetModuleAndMethodName());
        }

        /// <summary>
        /// Asks for confirmation first; answering No still raises SharedLinkModified, so listeners
        /// re-read the unchanged state.
        /// </summary>
        public void RemoveSharedLink()
        {
            var messageBox = new BoxMessageBox(MessageBoxButtons.YesNo);
            var result = messageBox.ShowDialogWithInvoke("ShareLinkRemovalWarning");
            if (result == DialogResult.Yes)
            {
                LogDebug("User decided to remove link");
                var file = FileViewManager.CurrentActiveBoxFile();
                if (file != null)
                {
                    try
                    {
                        // The removal is a CreateSharedLink call with a null request, and the file
                        // it returns replaces the cache.
                        var response = ClientService.CreateSharedLink(file.Id, null, false, Constants.ShareFields);
                        LogDebug("Shared link successfully removed.");
                        _boxFile = response.ResponseObject;
                        CommonFunctions.FireEvent(this, SharedLinkModified);
                    }
                    catch (Exception ex)
                    {
                        HandleError(ex, true);
                    }
                }
            }
            else
            {
                LogDebug("User decided to keep link");
                CommonFunctions.FireEvent(this, SharedLinkModified);
            }
        }


        /// <summary>
        /// Does nothing when the active document has no backing file.
        /// </summary>
        public void ChangeAccessType(BoxSharedLinkAccessType accessType)
        {
            var file = FileViewManager.CurrentActiveBoxFile();
            if (file != null)
            {
                GetSharedLink(file, accessType);
            }
        }

        /// <summary>
        /// Resends the current access with new permissions only; nothing is sent when the access is
        /// collaborators or when no link is cached.
        /// </summary>
        public void ChangePermission(BoxPermission permission)
        {
            var file = FileViewManager.CurrentActiveBoxFile();
            if (file != null && SharedLink != null)
            {
                if (SharedLink.Access != BoxSharedLinkAccessType.collaborators)
                    GetSharedLink(file, SharedLink.Access.Value, null, permission);
            }
        }

        /// <summary>
        /// Requires a cached link. The picker is given this manager, and the chosen date is read
        /// back from NewExpiryDate. Dates on or before today are ignored silently, so picking today
        /// sends nothing.
        /// </summary>
        public void ShowDatePicker()
        {
            var expiryDate = SharedLink.UnsharedAt;
            var datePicker = new BoxDatePicker(this, expiryDate);
            var result = datePicker.ShowDialog();

            var file = FileViewManager.CurrentActiveBoxFile();
            if (result == DialogResult.OK)
                if (NewExpiryDate.Date > DateTime.Today.Date)
                    GetSharedLink(file, SharedLink.Access.Value, NewExpiryDate.Date);
        }

        /// <summary>
        /// Single path for creating or updating a link. The access is sent as the enum name, and
        /// the returned file, fetched with Constants.ShareFields, replaces the cache so SharedLink
        /// and AllowedAccessLevels match the server. The expiry is forwarded to HandleError so that
        /// a 400 can be reported as an expiry error.
        /// </summary>
        public void GetSharedLink(BoxFile boxFile, BoxSharedLinkAccessType accessType, DateTime? expiry = null, BoxPermission permission = null, bool removeUnshareAt = false)
        {
            try
            {
                var response = ClientService.CreateSharedLink(boxFile.Id,
                    new BoxSharedLinkRequest {Access = accessType.ToString(), UnsharedAt = expiry, Permissions = permission}, removeUnshareAt,
                    Constants.ShareFields);
                LogInfo("Shared link successfully generated.");
                _boxFile = response.ResponseObject;
                CommonFunctions.FireEvent(this, SharedLinkModified);
            }
            catch (Exception ex)
            {
                HandleError(ex, false, expiry);
            }
        }

        /// <summary>
        /// Keeps the current access, sends no expiry and sets removeUnshareAt to true; a cached
        /// link is required.
        /// </summary>
        public void RemoveUnShareAt()
        {
            var file = FileViewManager.CurrentActiveBoxFile();
            GetSharedLink(file, SharedLink.Access.Value, null, null, true);
        }

        /// <summary>
        /// Shows the share form modally, blocking until it closes.
        /// </summary>
        public void ShowShareForm()
        {
            var form = new ShareForm();
            form.ShowDialog();
        }

        /// <summary>
        /// Requires a backing file, since Name is read without a null check. The link URL, file
        /// name, access sentence, footer and promotional link fill placeholders {0} to {4} of the
        /// localized body. The footer is empty when footers are disabled, and the promotional link
        /// is also empty for enterprise users.
        /// </summary>
        public void EmailShareLink()
        {
            var fileName = FileViewManager.CurrentActiveBoxFile().Name;
            var sharedLinkUrl = SharedLink != null && !string.IsNullOrEmpty(SharedLink.Url)
                ? SharedLink.Url
                : string.Empty;

            var bodyFormatString = CommonFunctions.GetString("EmailLinkEmailBody");

            var footer = CommonFunctions.DoNotAddFooter()
                ? string.Empty
                : string.Format(CommonFunctions.GetString("Footer"), CommonFunctions.GetString("ApplicationName"));

            var getBoxForOfficeLink = CommonFunctions.DoNotAddFooter() || LoginViewManager.IsEnterpriseUser()
                ? string.Empty
                : "http://content.filebin.example/office-addin";

            var body = string.Format(bodyFormatString, sharedLinkUrl, fileName, SharedLink != null ? LinkAccessString() : string.Empty, footer,
                getBoxForOfficeLink);
            var subject = string.Format(CommonFunctions.GetString("FileHasBeenSharedWithYou"), fileName);
            // Subject and body are percent-encoded with Uri.EscapeDataString, so spaces become
            // %20. Starting the mailto URI opens the system's default mail handler.
            var emailString = string.Format("mailto:?subject={0}&body={1}", Uri.EscapeDataString(subject), Uri.EscapeDataString(body));
            Process.Start(emailString);
        }

        /// <summary>
        /// Returns a localized sentence for open, collaborators or company. It throws when
        /// EffectiveAccess is null or any other value, and EmailShareLink does not catch that
        /// exception.
        /// </summary>
        private string LinkAccessString()
        {
            var effectiveAccess = SharedLink.EffectiveAccess;
            if (effectiveAccess != null)
            {
                switch (effectiveAccess.Value)
                {
                    case BoxSharedLinkAccessType.open:
                        return CommonFunctions.GetString("LinkAccessAnyone");
                    case BoxSharedLinkAccessType.collaborators:
                        return CommonFunctions.GetString("LinkAccessCollaborators");
                    case BoxSharedLinkAccessType.company:
                        return CommonFunctions.GetString("LinkAccessCompany");
                }
            }
            throw new Exception("SharedLink.EffectiveAccess did not match allowed values");
        }
    }
}
