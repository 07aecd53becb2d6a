/*
 * Tracks which open Office documents correspond to files on Box and moves those files between Box
 * and the local disk. A dictionary keyed by the document's full local path decides whether the
 * active document is a Box file; it is rebuilt from the data store's local recents on
 * construction, when the recents are re-read, and on login or logout. Downloads and uploads are
 * first queued and then drained by ProcessDownloads and ProcessUploads, each of which shows a
 * modal progress window while a client-service task runs and schedules that task's continuation on
 * the caller's synchronization context. Successful transfers update the map and recents and raise
 * FileTransferCompleted, whose handler opens the file in the browser or requests a shared link.
 * Failures map HTTP status codes to message boxes, a logout, a retry or a save-file picker, and
 * collaborating services are looked up from the service locator on every access.
 */
namespace Box.Backstage.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Box.Backstage.Forms;
    using Box.Backstage.Services;
    using Box.Backstage.Utils;
    using Box.FileSharing;
    using Box.GlobalLibrary;

    /// <summary>
    /// The path-to-file map and both request queues are per-instance state with no lock around
    /// them; transfer continuations run on the synchronization context that was current when the
    /// transfer started, while recents registration runs on thread-pool threads.
    /// </summary>
    public class FileViewManager
    {
        /// <summary>
        /// A dictionary map - maps the full file name to the BoxFile
        /// </summary>
        private readonly Dictionary<string, BoxFile> _fileMap = new Dictionary<string, BoxFile>();
        /// <summary>
        /// FIFO of pending downloads; each ProcessDownloads call removes at most one item, so
        /// further queued items wait for another call.
        /// </summary>
        private readonly Queue<DownloadRequestQueueItem> _downloadList = new Queue<DownloadRequestQueueItem>();
        /// <summary>
        /// FIFO of pending uploads; a single ProcessUploads call drains every item, including items
        /// re-queued during the drain.
        /// </summary>
        private readonly Queue<UploadRequestQueueItem> _uploadList = new Queue<UploadRequestQueueItem>();

        /// <summary>
        /// Event to notify success/failed upload/download
        /// </summary>
        public EventHandler DownloadFailed;
        /// <summary>
        /// These are plain delegate fields rather than events, so assigning one replaces all
        /// existing handlers; this class raises them through CommonFunctions.FireEvent.
        /// </summary>
        public EventHandler UploadFailed;
        public EventHandler DocumentChanged;
        public EventHandler BoxFilesListChanged;
        /// <summary>
        /// Raised with a FileTransferArgs after a successful upload or download; the constructor
        /// subscribes this class's own handler, which casts the arguments to that type.
        /// </summary>
        public event EventHandler FileTransferCompleted;

        #region Constructor
        public FileViewManager()
        {
            // Fills the map before any subscriptions exist, so ActiveDocumentIsBoxFile is
            // meaningful as soon as the object is constructed.
            ReadLocalRecentInfo();

            // Each subscription re-reads the recents or clears state, keeping the map consistent
            // with the data store and with the logged-in user.
            DataStoreService.LocalRecentReadComplete += DataStoreService_LocalRecentReadComplete;
            LoginViewManager.UserLoggedIn += LoginViewManager_LoginLogout;
            LoginViewManager.UserLoggedOut += LoginViewManager_LoginLogout;
            FileTransferCompleted += FileViewManager_FileTransferCompleted;
        }

        /// <summary>
        /// This handles the events after a file is transferred;
        /// used to decide if the file should be opened on Box in the browser or
        /// if a shared link of the file should be requested as asked by the user.
        /// </summary>
        private void FileViewManager_FileTransferCompleted(object sender, EventArgs e)
        {
            // Both raisers in this class pass FileTransferArgs; any other EventArgs type would
            // throw InvalidCastException here.
            FileTransferArgs eventArgs = (FileTransferArgs)e;
            // Both flags can be set at once, in which case the browser opens first and the shared
            // link is requested afterwards. Download completions set neither flag and carry no
            // File, so for them this handler does nothing.
            if (eventArgs.IsViewOnBox)
            {
                ViewFileOnBox(eventArgs.File);
            }
            
            if (eventArgs.IsShare)
            {
                ShareViewManager.GetSharedLink(eventArgs.File, BoxSharedLinkAccessType.None);
            }
        }

        private void DataStoreService_LocalRecentReadComplete(object sender, EventArgs e)
        {
            ReadLocalRecentInfo();
        }
        #endregion

        /// <summary>
        /// Indicates that a save operation started by the add-in is in progress
        /// </summary>
        public bool IsSaveAsOperation { get; private set; }

        /// <summary>
        /// Check if current active document is being tracked as Box file
        /// True - current document is Box file
        /// False - current document is NOT Box file
        /// </summary>
        public bool ActiveDocumentIsBoxFile
        {
            // True only after the path has been added from the local recents or by a successful
            // upload or download registration; a document saved elsewhere under a new name is not
            // found until it is registered.
            get { return _fileMap.ContainsKey(CommonFunctions.FullDocumentName()); }
        }

        /// <summary>
        /// Queue an item for downloading. Item will be selected for actual download based on queue
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="downloadPath">Path to download to. If null, the files download path is used</param>
        /// <param name="mergePath"></param>
        public void QueueDownload(BoxResource resource, String downloadPath = null, String mergePath = null)
        {
            // With no explicit path, a resource with Id "123" is written to the files download
            // path, then a "123" subfolder, then its name after RemoveInvalidCharacters; the
            // per-id folder keeps same-named files with different ids apart.
            string fullDownloadPath = (downloadPath ?? Path.Combine(Path.Combine(DataStoreService.FilesDownloadPath(), resource.Id), CommonFunctions.RemoveInvalidCharacters(resource.Name)));
            
            // The merge path travels with the request and later decides whether the finished
            // download is merged into the current document or opened on its own.
            _downloadList.Enqueue(new DownloadRequestQueueItem(resource, fullDownloadPath, mergePath));
        }

        public void OnDocumentChanged()
        {
            CommonFunctions.FireEvent(this, DocumentChanged);
        }

        public void ViewOnBox()
        {
            // The comparison hashes the local file and fetches the server's file information, so
            // this branch involves a network call.
            if (LocalAndCloudDocsAreSame())
            {
                ViewFileOnBox(CurrentActiveBoxFile());
            }
            else
            {
                // Yes saves and uploads first, and the upload completion then opens the browser
                // through FileTransferCompleted; No shows the Box copy as it currently is; Cancel,
                // or any other result, does nothing further.
                var boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.YesNoCancel);

                var dialogResult = boxMessageBox.ShowDialogWithInvoke("UploadBeforeView");

                switch(dialogResult)
                {
                    case System.Windows.Forms.DialogResult.Yes:
                        Save(true); // set viewOnBox to true to prevent files being opened in Box Preview application
                        break;
                    case System.Windows.Forms.DialogResult.No:
                        ViewFileOnBox(CurrentActiveBoxFile());
                        break;
                    case System.Windows.Forms.DialogResult.Cancel:
                        return;
                }
            }
        }

        private static void ViewFileOnBox(BoxFile file)
        {
            // Builds the browser address from the parent folder id and the file id, so file.Parent
            // must be populated on the BoxFile passed in.
            string url = string.Format("https://account.box.com/files/0/f/{0}/1/f_{1}", file.Parent.Id, file.Id);
            Process.Start(url);
        }
        /// <summary>
        /// Download pending files.
        /// </summary>
        /// <param name="downloadWithRefresh">Indicates if the refresh key needs to be passed to the download method or not</param>
        public void ProcessDownloads(bool downloadWithRefresh)
        {
            try
            {
                // Only the head of the queue is handled per call; an empty queue makes the call a
                // no-op.
                if (_downloadList.Count > 0)
                {
                    DownloadRequestQueueItem request = _downloadList.Dequeue();

                    BoxResource resource = request.Resource;
                    // The directory part of the request path is created if missing, so the client
                    // service can write the file straight into it.
                    string downloadPath = Path.GetDirectoryName(request.DownloadPath);
                    string fullFileName = request.DownloadPath;

                    var dir = new DirectoryInfo(downloadPath);
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }

                    var progress = new BoxProgress();
                    var cancellationTokenSource = new CancellationTokenSource();

                    // The progress window is created here but shown only when a download task
                    // actually started (at the end of this block).
                    var window = new ProgressWindow(progress, cancellationTokenSource, resource.Name, true);

                    if (SwitchToOpenFile(fullFileName))
                    {
                        return;
                    }

                    // A locked target means the request has already been dequeued, so it is
                    // dropped after the message box rather than retried.
                    if (IsFileLocked(fullFileName))
                    {
                        // File is already open in another application
                        BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                        boxMessageBox.ShowDialogWithInvoke("FileAlreadyOpen");
                    }
                    else
                    {
                        Task downloadTask = null;
                        // DownloadFile can throw synchronously; in that case downloadTask stays
                        // null, no window is shown and the request is lost. Only a Forbidden
                        // status logs the user out, while other BoxException codes are logged and
                        // nothing else happens.
                        try
                        {
                            // start downloading the file
                            downloadTask = ClientService.DownloadFile(resource.Id, fullFileName, cancellationTokenSource.Token, progress, downloadWithRefresh);
                        }
                        catch (BoxException e)
                        {
                            Logging.LogException(e, Logging.GetModuleAndMethodName(1));
                            if (e.StatusCode == HttpStatusCode.Forbidden)
                            {
                                Logging.LogError("User is not forbidden. Logout.");
                                LoginViewManager.Logout();
                                BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFileLogin");
                            }
                        }

                        if (downloadTask != null)
                        {
                            // The user id is captured before the asynchronous work so recents are
                            // recorded under the user who started the download, even if the login
                            // changes before it finishes.
                            string userId = DataStoreService.CurrentUserId;
                            // TaskScheduler.FromCurrentSynchronizationContext throws
                            // InvalidOperationException when the calling thread has no
                            // synchronization context, so this must be called from the UI thread;
                            // otherwise the outer catch shows the generic error.
                            downloadTask.ContinueWith(task =>
                            {
                                // A canceled task has no exception and a Canceled status, so it
                                // matches neither branch and cancellation ends silently.
                                if (task.Exception == null && task.Status != TaskStatus.Canceled)
                                {
                                    EventHandler handler = this.FileTransferCompleted;
                                    if (handler != null)
                                    {
                                        handler(this, new FileTransferArgs() { IsDownload = true });
                                    }

                                    // Merging or opening runs on a thread-pool thread, so the
                                    // continuation returns to the UI context immediately and the
                                    // progress dialog can close.
                                    ThreadPool.QueueUserWorkItem(state =>
                                        {
                                            string mergePath = request.MergePath;
                                            string currentFileNameFullPath = CommonFunctions.FullDocumentName();
                                            // A merge path is supplied only by the
                                            // version-conflict Merge choice in ProcessUploadFile.
                                            // If the user has switched to another document by the
                                            // time the download finishes, the names differ
                                            // case-insensitively and the file is opened instead of
                                            // merged.
                                            if (mergePath != null && mergePath.Equals(currentFileNameFullPath, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Merge downloaded document to current document
                                                try
                                                {
                                                    Logging.LogDebug("Merge documents");
                                                    // Registers the Box file id under the current
                                                    // document's path, not the temporary download path,
                                                    // so the merged document stays linked to the Box
                                                    // file whose newer version it absorbed.
                                                    RegisterFileAndSaveToRecents(resource.Id, userId, currentFileNameFullPath);
                                                    CommonFunctions.Merge(fullFileName);
                                                }
                                                catch (COMException exception)
                                                {
                                                    Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
                                                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                                    boxMessageBox.ShowDialogWithInvoke("ErrorMergeFailed");
                                                }
                                            }
                                            else
                                            {
                                                // Open downloaded document in a new instance
                                                try
                                                {
                                                    // Here the downloaded file itself is registered
                                                    // under its own download path, because that is the
                                                    // document that will be opened.
                                                    RegisterFileAndSaveToRecents(resource.Id, userId, fullFileName);
                                                    Logging.LogDebug("Open document {0}", currentFileNameFullPath);
                                                    CommonFunctions.OpenFile(fullFileName);
                                                }
                                                catch (COMException exception)
                                                {
                                                    Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
                                                }
                                            }
                                        });
                                }
                                else if (task.Exception != null)
                                {
                                    Logging.LogException(task.Exception, Logging.GetModuleAndMethodName(1));
                                    // The task's AggregateException is unwrapped only one level,
                                    // and only a WebException is examined; any other cause reaches
                                    // only the DownloadFailed event below.
                                    WebException webException = task.Exception.InnerException as WebException;

                                    if (webException != null)
                                    {
                                        Logging.LogException(webException, Logging.GetModuleAndMethodName(1));

                                        HttpWebResponse resp = webException.Response as HttpWebResponse;
                                        if (resp != null)
                                        {
                                            Logging.LogError("Status Code = {0}, Status Message = {1}", resp.StatusCode, resp.StatusDescription);
                                            switch (resp.StatusCode)
                                            {
                                                case HttpStatusCode.Unauthorized:
                                                {
                                                    // The first 401 is treated as a stale token: the
                                                    // request is put back on the queue and
                                                    // ProcessDownloads runs again with refresh enabled.
                                                    // A 401 on that refreshed attempt logs the user out.
                                                    // On this path DownloadFailed is raised here and
                                                    // again after the switch.
                                                    if (!downloadWithRefresh)
                                                    {
                                                        CommonFunctions.FireEvent(this, this.DownloadFailed);
                                                        _downloadList.Enqueue(request);
                                                        ProcessDownloads(true);
                                                    }
                                                    else
                                                    {
                                                        Logging.LogError("User is not authorized. Logout.");
                                                        LoginViewManager.Logout();
                                                        BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                                        boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFileLogin");
                                                    }
                                                    break;
                                                }
                                                case HttpStatusCode.Forbidden:
                                                {
                                                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                                    boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFilePermission");
                                                    break;
                                                }
                                                case HttpStatusCode.NotFound:
                                                {
                                                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                                    boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFileNotFound");
                                                    break;
                                                }
                                                default:
                                                {
                                                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                                    boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFileGeneric");
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    CommonFunctions.FireEvent(this, this.DownloadFailed);
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());

                            // ShowDialog blocks this call until the window closes, while the
                            // dialog's message loop lets the continuation posted to the same
                            // context run.
                            window.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                boxMessageBox.ShowDialogWithInvoke("ErrorOpeningFileGeneric");
                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Schedule a file to be uploaded
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="path"></param>
        /// <param name="destinationFile"></param>
        /// <param name="destinationFolder"></param>
        /// <param name="isShareRequest"></param>
        /// <param name="isViewRequest"></param>
        public void QueueUpload(string fileName, string path, BoxFile destinationFile, BoxFolder destinationFolder, bool isShareRequest, bool isViewRequest)
        {
            // Exactly which of destinationFile and destinationFolder is non-null decides, in
            // ProcessUploads, whether this becomes a new version or a new file in a folder.
            var uploadRequest = new UploadRequest { FileName = fileName, FilePath = path, DestinationFile = destinationFile, DestinationFolder = destinationFolder };
            _uploadList.Enqueue(new UploadRequestQueueItem(uploadRequest, isShareRequest, isViewRequest));
        }

        /// <summary>
        /// Response handler after actual upload is done
        /// </summary>
        /// <param name="queueItem"></param>
        /// <param name="fullPath"></param>
        /// <param name="task"></param>
        private void HandleUploadFileResponse(UploadRequestQueueItem queueItem, string fullPath, Task<IBoxResponse<BoxFile>> task)
        {
            // A canceled upload marks the document unsaved, so a local save that never reached Box
            // does not look saved.
            if (task.IsCanceled)
            {
                CommonFunctions.SetDocumentAsUnsaved();
                return;
            }

            // Refresh the Recent Dropdown
            if (task.Exception == null && task.Result != null && task.Result.ResponseObject != null)
            {
                Logging.LogDebug("File upload succedded. File[{0}], Path[{1}]", queueItem.UploadRequest.FileName, queueItem.UploadRequest.FilePath);
                BoxFile boxFile = task.Result.ResponseObject;
                // The entry is keyed by the path that was actually uploaded, which may be a
                // temporary save path rather than the original document location, and the stored
                // file carries the server's new SHA1.
                SaveToFileMapAndLocalRecents(fullPath, boxFile, DataStoreService.CurrentUserId);

                if (this.FileTransferCompleted != null)
                {
                    // The share and view flags from the original request are forwarded so that the
                    // completion handler can open the browser or request a link for the uploaded
                    // file.
                    this.FileTransferCompleted(this, new FileTransferArgs() { File = boxFile, IsDownload = false, IsShare = queueItem.IsShareRequest, IsViewOnBox = queueItem.IsViewOnBoxRequest });
                }
            }
            else
            {
                // Only a BoxException cause gets status-specific handling; every other failure
                // shows the generic save error, which also marks the document unsaved.
                if (task.Exception != null && task.Exception.InnerException is BoxException)
                {
                    HandleUploadException((BoxException)task.Exception.InnerException, queueItem);
                }
                else
                {
                    Logging.LogDebug("Unknown error occured while uploading file. File[{0}], Path[{1}]", queueItem.UploadRequest.FileName, queueItem.UploadRequest.FilePath);

                    ShowGenericUploadError();
                }
            }
        }

        private void ProcessUploadToFolder(UploadRequestQueueItem queueItem)
        {
            Logging.LogDebug("Enter");
            var fileName = queueItem.UploadRequest.FileName;
            var destinationFolder = queueItem.UploadRequest.DestinationFolder;
            // The destination folder is never null here, because ProcessUploads routes only
            // requests that have a folder and no file to this method.
            Logging.LogInfo("filename={0}, destination folder={1}", fileName, destinationFolder.Id);

            //validating/updating file extension
            string extension = CommonFunctions.GetFileExtension(fileName);
            Logging.LogDebug("File extension = {0}", extension);
            // The comparison is case-insensitive under the current culture. A name whose extension
            // is not in the valid list keeps its full text and gets a dot plus GetValidExtension
            // appended, so "Deck.draft" becomes "Deck.draft." followed by that extension.
            if ((from string validExtension in CommonFunctions.GetValidExtensions()
                 where validExtension.Equals(extension, StringComparison.CurrentCultureIgnoreCase)
                 select validExtension).FirstOrDefault() == null)
            {
                Logging.LogDebug("file extension is not valid. Update");
                fileName = String.Format("{0}.{1}", fileName, CommonFunctions.GetValidExtension());
                Logging.LogInfo("filename after extension update={0}", fileName);
            }

            // The cleaned name is used only for the local file; the upload below still sends the
            // name with the extension fixed but not cleaned to Box.
            string localFileName = CommonFunctions.RemoveInvalidCharacters(fileName);
            Logging.LogInfo("LocalFileName={0}", localFileName);
            // Returns null when the local save failed; the path is passed on to UploadFile
            // unchanged.
            string fullPath = SaveLocally(localFileName);
            Logging.LogInfo("fullpath={0}", fullPath);

            try
            {
                var progress = new BoxProgress();
                var cancellationTokenSource = new CancellationTokenSource();

                // Tasks specific complete routines have been taken care while calling the upload
                Task<IBoxResponse<BoxFile>> uploadTask = ClientService.UploadFile(fullPath, fileName, destinationFolder, cancellationTokenSource.Token, progress);
                var window = new ProgressWindow(progress, cancellationTokenSource, fileName, false);
                // Success, cancellation and asynchronous failures are handled in
                // HandleUploadFileResponse on the UI context, while a BoxException thrown
                // synchronously by UploadFile is caught below.
                uploadTask.ContinueWith((task) => HandleUploadFileResponse(queueItem, fullPath, task),
                       TaskScheduler.FromCurrentSynchronizationContext());
                window.ShowDialog();
            }
            catch (BoxException boxException)
            {
                HandleUploadException(boxException, queueItem);
            }
            catch (Exception e)
            {
                string info = Logging.GetModuleAndMethodName(1);
                Logging.LogException(e, info);

                ShowGenericUploadError();
            }

            Logging.LogDebug("Exit");
        }

        private void ProcessUploadFile(UploadRequestQueueItem queueItem)
        {
            string fileName = queueItem.UploadRequest.FileName;
            string fullPath = queueItem.UploadRequest.FilePath;
            BoxFile destinationFile = queueItem.UploadRequest.DestinationFile;

            // Without a supplied path the active document is first saved to a temporary or
            // download location, which then becomes the file that is uploaded.
            if(String.IsNullOrWhiteSpace(fullPath))
            {
                fullPath = SaveLocally(CommonFunctions.RemoveInvalidCharacters(fileName));
            }

            try
            {
                // Fetches the server's current file information so its SHA1 can be compared with
                // the one cached when the file was last registered.
                BoxFile file = ClientService.GetFileInformation(destinationFile.Id).ResponseObject;

                // A lock held by someone else stops the upload before the version check, and the
                // user is offered unlock or save-as instead.
                if (FileLockUnlockManager.IsFileLocked && !FileLockUnlockManager.IsLockedByCurrentUser())
                {
                    HandleFileLockedBySomeoneElse(queueItem);
                    return;
                }

                // A differing SHA1 means the Box copy changed after this document's map entry was
                // recorded.
                if (NewVersionExists(destinationFile, file))
                {
                    var mergeDocumentsMessageBox = new MergeDocumentsForm();

                    mergeDocumentsMessageBox.ShowDialogWithInvoke("SaveFileNewVersionExistsGroupBox", fileName);

                    VersionMismatchUserChoices userResponse = mergeDocumentsMessageBox.UserChoice();

                    // Only Merge and Cancel leave early; any other choice falls through and
                    // uploads the local file as a new version over the changed Box copy.
                    switch (userResponse)
                    {
                        case VersionMismatchUserChoices.Merge:
                        {
                            // Downloads the server version to a fresh temporary folder with the
                            // local path as merge target, and processes it at once with refresh;
                            // no upload happens on this path.
                            QueueDownload(destinationFile, GetTempFilePath(fileName), fullPath);
                            ProcessDownloads(true);
                            return;
                        }
                        case VersionMismatchUserChoices.Cancel:
                        {
                            // User clicks Cancel button. no-op
                            return;
                        }
                    }
                }

                // Upload the new version
                var destinationFileId = queueItem.UploadRequest.DestinationFile.Id;

                var progress = new BoxProgress();
                var cancellationTokenSource = new CancellationTokenSource();

                Task<IBoxResponse<BoxFile>> uploadTask = ClientService.UploadNewVersion(fullPath, fileName, destinationFileId, cancellationTokenSource.Token, progress);
                var window = new ProgressWindow(progress, cancellationTokenSource, fileName, false);
                uploadTask.ContinueWith((task) => HandleUploadFileResponse(queueItem, fullPath, task),
                       TaskScheduler.FromCurrentSynchronizationContext());
                window.ShowDialog();
            }
            catch (BoxException exception)
            {
                HandleUploadException(exception, queueItem);
            }
        }

        /// <summary>
        /// Process all pending uploads, either to a folder or as a new version of a file
        /// </summary>
        public void ProcessUploads()
        {
            try
            {
                // Each item's progress window is modal, so items are uploaded one after another,
                // and items re-queued during processing are picked up by this same loop.
                while (_uploadList.Count > 0)
                {
                    UploadRequestQueueItem queueItem = _uploadList.Dequeue();
                    UploadRequest request = queueItem.UploadRequest;

                    Logging.LogDebug("Upload file[{0}] from path[{1}]", request.FileName, request.FilePath);

                    // When both a file and a folder are set, the file wins and a new version is
                    // uploaded.
                    if (queueItem.UploadRequest.DestinationFile == null && queueItem.UploadRequest.DestinationFolder != null)
                    {
                        Logging.LogDebug("Upload file to folder: {0}", queueItem.UploadRequest.DestinationFolder.Name);
                        ProcessUploadToFolder(queueItem);
                    }
                    else if (queueItem.UploadRequest.DestinationFile != null)
                    {
                        Logging.LogDebug("Upload file as file: {0}", queueItem.UploadRequest.DestinationFile.Name);
                        ProcessUploadFile(queueItem);
                    }
                    else
                    {
                        Logging.LogError("Both destination folder and destination file are null");
                    }
                }
            }
            catch (SemaphoreFullException)
            {
            }
            catch (Exception exception)
            {
                String info = Logging.GetModuleAndMethodName(1);
                Logging.LogException(exception, info);

                ShowGenericUploadError();
            }
            finally
            {
                // Runs on every exit, so the save flag is cleared and the closing-document
                // semaphore is released once per ProcessUploads call, including nested calls made
                // after an unlock.
                IsSaveAsOperation = false;
                CommonFunctions.ReleaseClosingDocumentSemaphore();
            }
        }

        public void Save(bool viewOnBox = false)
        {
            try
            {
                // The flag stays set through the local save and the upload; ProcessUploads already
                // clears it in its own finally, and it is cleared again below.
                this.IsSaveAsOperation = true;

                // Saves locally and marks the document saved before uploading; the upload failure
                // paths call SetDocumentAsUnsaved to undo that state.
                CommonFunctions.Save();
                CommonFunctions.SetDocumentAsSaved();
                
                // Does nothing for a document that is not in the map, so Save then only writes the
                // local file.
                InitiateUpload(viewOnBox);
            }
            catch (Exception e)
            {
                // Errors are only logged here, and no message is shown to the user on this path.
                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
            }
            finally
            {
                this.IsSaveAsOperation = false;
            }
        }

        /// <summary>
        /// Queues current document for uploading if it is a Box file
        /// </summary>
        public void InitiateUpload(bool viewOnBox)
        {
            string fullFileName = CommonFunctions.FullDocumentName();
            string fileName = CommonFunctions.DocumentName();

            if (_fileMap.ContainsKey(fullFileName))
            {
                BoxFile destination = _fileMap[fullFileName];
                // The document's own full path is passed as the upload path, so ProcessUploadFile
                // does not save it again, and the map's BoxFile supplies the SHA1 used in the
                // conflict check.
                QueueUpload(fileName, fullFileName, destination, null, false, viewOnBox);
                ProcessUploads();
            }
        }

        public String CurrentFileName()
        {
            return CommonFunctions.GetFileNameWithExtension(CommonFunctions.DocumentName());
        }

        public BoxFile CurrentActiveBoxFile()
        {
            string fullFileName = CommonFunctions.FullDocumentName();
            
            if (!_fileMap.ContainsKey(fullFileName))
            {
                // Returns null for documents that are not Box files; LocalAndCloudDocsAreSame
                // dereferences the result inside a try, so that case ends up as false there.
                return null;
            }

            return _fileMap[fullFileName];
        }

        private static void ShowGenericUploadError()
        {
            // The document is marked unsaved before the error dialog appears, so the user's local
            // changes still show as pending.
            CommonFunctions.SetDocumentAsUnsaved();
            BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
            boxMessageBox.ShowDialogWithInvoke("ErrorSavingGeneral");
        }

        /// <summary>
        /// Read the Local Recent information from local recent file and populate the _fileMap.
        /// Call ReadLocalRecentInfo on any event that changes the local recent information(recent, login, logout)
        /// </summary>
        public void ReadLocalRecentInfo()
        {
            // The map is rebuilt from scratch on each call; when LocalRecents is null, the map
            // stays empty and the change event still fires.
            _fileMap.Clear();

            if (DataStoreService.LocalRecents != null)
            {
                DataStoreService.LocalRecents.ForEach(
                    localRecent =>
                    {
                        // Only recents whose source is a BoxFile are mapped. Dictionary.Add
                        // requires each FullPath to be unique among them, since a repeated path
                        // throws ArgumentException.
                        if (localRecent.Recent.Source is BoxFile)
                        {
                            _fileMap.Add(localRecent.FullPath, (BoxFile)localRecent.Recent.Source);
                        }
                    }
                );
            }

            CommonFunctions.FireEvent(this, this.BoxFilesListChanged);
        }

        private void HandleUploadException(BoxException exception, UploadRequestQueueItem queueItem)
        {
            Logging.LogError("HandleUploadException. Status code[{0}], Message[{1}]", exception.StatusCode, exception.Message);
            Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            // Every status raises UploadFailed and marks the document unsaved before the
            // status-specific handling below.
            CommonFunctions.FireEvent(this, this.UploadFailed);

            CommonFunctions.SetDocumentAsUnsaved();

            switch (exception.StatusCode)
            {
                // Unlike downloads, an upload 401 gets no retry with a refreshed token; the user
                // is logged out at once.
                case HttpStatusCode.Unauthorized:
                {
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                    boxMessageBox.ShowDialogWithInvoke("ErrorSavingFileLogin");
                    break;
                }
                case HttpStatusCode.Forbidden:
                {
                    // Forbidden responses are told apart by searching the exception message text
                    // for the error codes.
                    if (exception.Message.Contains("access_denied_item_locked"))
                    {
                        // The file is locked by someone else. Refresh the lock information before asking the user.
                        FileLockUnlockManager.RefreshLockInformationSync();
                        HandleFileLockedBySomeoneElse(queueItem);
                    }
                    else if (exception.Message.Contains("storage_limit_exceeded"))
                    {
                        var boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                        boxMessageBox.ShowDialogWithInvoke("SaveFileStorageExceeded");
                    }
                    else
                    {
                        BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                        boxMessageBox.ShowDialogWithInvoke("ErrorSavingFilePermission", queueItem.UploadRequest.FileName);
                    }
                    break;
                }
                case HttpStatusCode.NotFound:
                {
                    // Notify the user that either the file or its parent folder is deleted
                    string fullPath = "ErrorSavingNotFound";
                    string fileFolderName = queueItem.UploadRequest.FileName;
                    string suggestFolderId = null;

                    if (queueItem.UploadRequest.DestinationFolder != null)
                    {
                        fullPath = "ErrorSavingFolderNotFound";
                        fileFolderName = queueItem.UploadRequest.DestinationFolder.Name;
                        suggestFolderId = "0";    // user's All Files folder
                    }

                    BoxMessageBox boxMessageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                    boxMessageBox.ShowDialogWithInvoke(fullPath, fileFolderName);

                    // Reopens the save picker with the original share and view flags, so a save
                    // made from it continues the same request.
                    FilePickerManager.ShowSaveFilePicker(suggestFolderId, queueItem.IsShareRequest, queueItem.IsViewOnBoxRequest);
                    break;
                }
                default:
                {
                    ShowGenericUploadError();
                    break;
                }
            }
        }

        private void HandleFileLockedBySomeoneElse(UploadRequestQueueItem queueItem)
        {
            // The owner's Name and Login fill the message, so the lock information must already be
            // current; the Forbidden path refreshes it just before calling this method.
            var fileOwner = FileLockUnlockManager.CurrentBoxFileLockedBy;

            var lockedByOwnerMessageBox = new ErrorSavingFileLockedMessageBox();
            lockedByOwnerMessageBox.ShowDialogWithTitleAndInvoke("ErrorSavingFileLockedTitle", 
                                                                 "ErrorSavingFileLocked",
                                                                 fileOwner.Name, 
                                                                 fileOwner.Login, 
                                                                 CommonFunctions.GetString("ErrorSavingFileLockedUnlockButton"),
                                                                 CommonFunctions.GetString("ErrorSavingFileLockedSaveAsButton"));

            var userResponse = lockedByOwnerMessageBox.UserChoice();

            // Act on user's intent.
            switch (userResponse)
            {
                case ErrorSavingFileLockedMessageBox.UserChoices.Unlock:
                {
                    // User intends to unlock the file and try saving again
                    if (FileLockUnlockManager.UnlockSync())
                    {
                        _uploadList.Enqueue(queueItem);

                        ProcessUploads();
                    }

                    break;
                }
                case ErrorSavingFileLockedMessageBox.UserChoices.SaveAs:
                {
                    // User wants to save as a new file. Hence we need to show save box again.
                    var destinationParentFolder = queueItem.UploadRequest.DestinationFolder;
                    // File uploads carry no destination folder, so in that case the picker gets a
                    // null folder id.
                    FilePickerManager.ShowSaveFilePicker(destinationParentFolder != null ? destinationParentFolder.Id : null, queueItem.IsShareRequest, queueItem.IsViewOnBoxRequest);
                    break;
                }
                default:
                {
                    // User clicks Cancel button. no-op
                    break;
                }
            }
        }

        /// <summary>
        /// LoginViewManager.UserLoggedIn and LoginViewManager.UserLoggedOut event handler. Clears file map and all request queues
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void LoginViewManager_LoginLogout(object sender, EventArgs e)
        {
            // Pending requests made under the previous login are discarded so they cannot run
            // under the new user.
            _fileMap.Clear();
            _downloadList.Clear();
            _uploadList.Clear();

            ReadLocalRecentInfo();
        }

        private static bool NewVersionExists(BoxFile localFileInfo, BoxFile boxFileInfo)
        {
            // If the downloaded box file's sha does not match with the document file's sha
            return FileHasValidSha(localFileInfo) && FileHasValidSha(boxFileInfo) && !boxFileInfo.Sha1.Equals(localFileInfo.Sha1, StringComparison.OrdinalIgnoreCase);
        }

        private static bool FileHasValidSha(BoxFile file)
        {
            return file != null && file.Sha1 != null;
        }

        private bool LocalAndCloudDocsAreSame()
        {
            try
            {
                // If the file has not been saved locally, then they are not same...
                if(!CommonFunctions.IsDocumentSaved())
                {
                    return false;
                }

                // Hashes the file on disk as last saved and compares it case-insensitively with
                // the server's SHA1. Any failure, such as a network error or no active Box file,
                // is swallowed and returns false.
                var currentSha = CommonFunctions.GetSha1(CommonFunctions.FullDocumentName());

                IBoxResponse<BoxFile> response = ClientService.GetFileInformation(CurrentActiveBoxFile().Id);

                return 
                    (response.StatusCode == HttpStatusCode.OK)
                && (response.ResponseObject != null) 
                && currentSha.Equals(response.ResponseObject.Sha1, StringComparison.OrdinalIgnoreCase);
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Get the path for a temporary file. Note that this API creates a directory and appends fileName to<br/>
        /// the directory to create the full file path returned. It DOESN't create the file. This directory<br/>
        /// can be used as local path for file upload among others.
        /// </summary>
        /// <param name="fileName">The file name of the temporary file</param>
        /// <returns>The path of the temporary file</returns>
        private static string GetTempFilePath(string fileName)
        {
            // A random subfolder per call lets the original file name be kept without clashing;
            // for "Deck.pptx" the result is the temp folder, then a random name, then "Deck.pptx".
            // Only the directory is created, not the file.
            string baseFolder = Path.Combine(DataStoreService.TempFolderPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(baseFolder);
            string tempFilePath = Path.Combine(baseFolder, fileName);
            return tempFilePath;
        }

        /// <summary>
        /// Saves the file locally either in Download\Files folder at downloadsPath or creates a new file
        /// </summary>
        /// <returns>Full path of the file</returns>
        private string SaveLocally(String fileName)
        {
            // This is the document's location before any save-as, which decides whether it can be
            // saved in place.
            string filePath = CommonFunctions.FullDocumentName();
            string savePath = GetTempFilePath(fileName);
            try
            {
                this.IsSaveAsOperation = true;
                CommonFunctions.TurnOffAlerts();

                // PowerPoint randomly throws COMException with Err Number = 0x80010001 (RPC_E_CALL_REJECTED) when 
                // a call into office needs to be delivered, most commonly call to Documents.Save(). To accommodate this
                // problem, we attempt save 2 times.
                try
                {
                    // On a COMException the second attempt runs with alerts turned back on and
                    // reuses the same temporary path; a second failure reaches the outer catch.
                    SaveLocally(fileName, filePath, ref savePath);
                }
                catch(COMException)
                {
                    CommonFunctions.TurnOnAlerts();
                    SaveLocally(fileName, filePath, ref savePath);
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName(1));
                savePath = null; // nothing was written there
            }
            finally
            {
                this.IsSaveAsOperation = false;
                // Alerts are restored and the save flag is cleared even when both attempts failed.
                CommonFunctions.TurnOnAlerts();
            }
            return savePath;
        }

        private void SaveLocally(String fileName, string filePath, ref string savePath)
        {
            string downloadPath = DataStoreService.FilesDownloadPath();

            // There are three cases. A document outside both the download and temp folders is
            // saved as a copy in the new temp path. A document inside them but under a different
            // file name is also saved as a copy. Otherwise it is saved in place and the temp path
            // is replaced by its current path.
            if (!filePath.StartsWith(downloadPath, StringComparison.InvariantCultureIgnoreCase) &&
                !filePath.StartsWith(DataStoreService.TempFolderPath(), StringComparison.InvariantCultureIgnoreCase))
            {
                CommonFunctions.SaveAs(savePath);
            }
            else if (!Path.GetFileName(filePath).Equals(fileName))
            {
                CommonFunctions.SaveAs(savePath);
            }
            else
            {
                // When saving in place, the temporary folder already created by the caller stays
                // empty and unused.
                savePath = filePath;
                CommonFunctions.Save();
            }
        }

        private void SaveToFileMapAndLocalRecents(string fullFileName, BoxFile boxFile, string userId)
        {
            // Add to local recents
            SaveToLocalRecents(fullFileName, boxFile, userId);

            // Removing and re-adding replaces any older entry, so the next conflict check uses the
            // freshly returned BoxFile and its SHA1.
            if (_fileMap.ContainsKey(fullFileName))
            {
                _fileMap.Remove(fullFileName);
            }

            _fileMap.Add(fullFileName, boxFile);

            CommonFunctions.FireEvent(this, this.BoxFilesListChanged);
        }

        /// <summary>
        /// This method is used to save files after upload and download to the local recents dropdown
        /// </summary>
        /// <param name="id"></param>
        /// <param name="userId"></param>
        /// <param name="fullFileName"></param>
        private void RegisterFileAndSaveToRecents(string id, string userId, string fullFileName)
        {
            // Get the information of the file from server. 
            // The source of recents drop downs should be the live server data.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Logging.LogDebug("RegisterFileAndSaveToRecents");
                    // Fetches live server data so that the map and recents hold the current SHA1
                    // and metadata rather than those of the queued resource.
                    BoxFile boxFile = ClientService.GetFileInformation(id).ResponseObject;

                    SaveToFileMapAndLocalRecents(fullFileName, boxFile, userId);

                    Logging.LogDebug("Raise Document changed event");
                    CommonFunctions.FireEvent(this, this.DocumentChanged);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            });
        }

        private static void SaveToLocalRecents(string fullFilePath, BoxFile boxFile, string userId)
        {
            Recent recent = new Recent();
            // The timestamp is local time, taken when the recent entry is built.
            recent.CreatedAt = DateTime.Now;
            recent.Source = boxFile;

            var localRecent = new LocalRecent();
            localRecent.FullPath = fullFilePath;
            localRecent.Recent = recent;
            // The entry is stored under the user id passed in, which download callers capture
            // before the transfer started.
            DataStoreService.AddAndSaveRecent(localRecent, userId);
        }

        /// <summary>
        /// to switch to an already opened downloaded file, pass the full path name
        /// <returns>True - if the switch happens, False- if switch cannot be performed</returns>
        /// </summary>
        private static bool SwitchToOpenFile(string fullFileName)
        {
            return false;
        }

        /// <summary>
        /// Check is a file at fullFileName is in Lock state or not
        /// in lock state would mean the file is already opened elsewhere
        /// </summary>
        /// <param name="fullFileName">file path of the file</param>
        /// <returns>true if the file at fullFileName is locked</returns>
        protected virtual bool IsFileLocked(string fullFileName)
        {
            // A missing file counts as not locked. An existing file is locked when it cannot be
            // opened for exclusive read-write access, which raises IOException. Other exceptions,
            // such as UnauthorizedAccessException, are not caught here.
            var fileInfo = new FileInfo(fullFileName);
#pragma warning disable 168
            if (fileInfo.Exists)
            {
                FileStream stream = null;

                try
                {
                    stream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    //the file is unavailable because it is:
                    //still being written to
                    //or being processed by another thread
                    //or does not exist (has already been processed)
                    return true;
                }
                finally
                {
                    if (stream != null)
                    {
                        // The probe handle is closed right away so that the check itself does not
                        // leave the file locked for the download.
                        stream.Close();
                    }
                }
            }
#pragma warning restore 168
            //file is not locked
            return false;
        }

        
        /// <summary>
        /// Each access asks the service locator again, so nothing is cached and a replaced
        /// registration takes effect on the next use.
        /// </summary>
        private static LoginViewManager LoginViewManager { get { return ServiceLocator.Instance.GetService<LoginViewManager>(); } }
        private static IDataStoreService DataStoreService { get { return ServiceLocator.Instance.GetService<IDataStoreService>(); } }
        private static BoxClientService ClientService { get { return ServiceLocator.Instance.GetService<BoxClientService>(); } }
        private static FilePickerViewManager FilePickerManager { get { return ServiceLocator.Instance.GetService<FilePickerViewManager>(); } }
        private static FileLockUnlockManager FileLockUnlockManager { get { return ServiceLocator.Instance.GetService<FileLockUnlockManager>(); } }
        private static ShareViewManager ShareViewManager { get { return ServiceLocator.Instance.GetService<ShareViewManager>(); } }
    }
}
