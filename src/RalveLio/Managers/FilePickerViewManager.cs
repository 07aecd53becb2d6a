using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// This is used to manage the state of the file picker
    /// </summary>
    public class FilePickerViewManager
    {
        #region Events

        public event EventHandler FolderFetchCompleted;

        #endregion Events

        #region Properties
        public string LastViewedFolderId
        {
            get
            {
                string lastViewedFolder = ServiceLocator.Instance.GetService<IDataStoreService>().Settings.CustomFolderLocation;
                if (string.IsNullOrEmpty(lastViewedFolder))
                {
                    // Set back to default: root folder
                    return "0";
                }
                else
                {
                    return lastViewedFolder;
                }
            }
            set
            {
                IDataStoreService dataStore = ServiceLocator.Instance.GetService<IDataStoreService>();
                dataStore.Settings.CustomFolderLocation = value;
                dataStore.SaveCurrentSettings(dataStore.CurrentUserId);
            }
        }

        public List<BackStackItem> BackStack { get; private set; }
        #endregion

        #region Constructor

        public FilePickerViewManager()
        {
            BackStack = new List<BackStackItem>();
        }

        #endregion Constructor

        #region Public Methods

        public BackStackItem LastBackStackItem()
        {
            if (BackStack.Count > 0)
            {
                return BackStack[BackStack.Count - 1];
            }

            return null;
        }

        public bool IsSearchResults()
        {
            return LastBackStackItem() != null && LastBackStackItem().Parent == null;
        }

        public void SortByDate()
        {
            this.SortItems((item) => { return item.ModifiedAt; }, _dateAsc);
            _dateAsc = !_dateAsc;
            CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
        }

        public void SortByOwner()
        {
            this.SortItems((item) => { return item.OwnedBy.Login; }, _ownerAsc);
            _ownerAsc = !_ownerAsc;
            CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
        }

        public void SortBySize()
        {
            this.SortItems((item) => { return item.Size.Value; }, _sizeAsc);
            _sizeAsc = !_sizeAsc;
            CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
        }

        public void SortByName()
        {
            this.SortItems((item) => { return item.Name; }, _nameAsc);
            _nameAsc = !_nameAsc;
            CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
        }

        private void SortItems(Func<BoxResource, object> keySelector, bool ascending)
        {
            if (BackStack.Count > 0)
            {
                var folders = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.Folder).ToList();
                var files = LastBackStackItem().ChildResources.Where(item => item.Type == ResourceType.File).ToList();

                if (ascending)
                {
                    // we sort folders and files separately
                    files = files.OrderBy(keySelector).ToList();
                    folders = folders.OrderBy(keySelector).ToList();
                    files.AddRange(folders);
                    LastBackStackItem().ChildResources = files;
                }
                else
                {
                    // we sort folders and files separately
                    files = files.OrderByDescending(keySelector).ToList();
                    folders = folders.OrderByDescending(keySelector).ToList();
                    // but folders go first
                    folders.AddRange(files);
                    LastBackStackItem().ChildResources = folders;
                }
            }
        }

        /// <summary>
        /// This function deletes the item
        /// </summary>
        /// <param name="resource">The item to be deleted</param>
        public void DeleteItem(BoxResource resource)
        {
            try
            {
                var response = ClientService.Delete(resource);

                // only when the delete works do we want to actually remove the item from the UI
                if (response.ResponseObject)
                    this.Refresh();
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());

                // if user not trust app, logout.
                if (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Update last login user in data store and view.
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();

                    // Show message box.
                    var msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    msgBox.ShowDialogWithInvoke("ErrorDeletingLogin", resource.Name);
                }
                else if (ex.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Unable to delete
                    var msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    msgBox.ShowDialogWithInvoke("ErrorDeletingPermissions", resource.Name);

                    // Refresh folder.
                    CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                }
                else
                {
                    var msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    msgBox.ShowDialogWithInvoke("ErrorDeleting", resource.Name);

                    // Refresh folder.
                    CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                return;
            }
        }

        /// <summary>
        /// This renames an item
        /// </summary>
        /// <param name="resource">The item to be renamed</param>
        /// <param name="newName">The new name of the item</param>
        public void RenameItem(BoxResource resource, string newName)
        {
            HttpStatusCode statusCode = HttpStatusCode.NoContent;

            try
            {
                if (resource is BoxFile)
                {
                    statusCode = ClientService.RenameFile((resource as BoxFile), newName).StatusCode;
                }
                else if (resource is BoxFolder)
                {
                    statusCode = ClientService.RenameFolder((resource as BoxFolder), newName).StatusCode;
                }

                if (statusCode == HttpStatusCode.OK)
                {
                    this.Refresh(true);
                }
                else
                {
                    Logging.Log(string.Format("Remane failed Returned code: {0}", statusCode), Logging.LogLevel.Error);
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                // Unauthorized
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Update last login user in data store and view.
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();

                    // Show API key error message box.
                    var loginExpiredMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    loginExpiredMsgBox.ShowDialogWithInvoke("ErrorRenamingLogin");
                }
                else if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    var conflictMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    conflictMsgBox.ShowDialogWithInvoke("ErrorRenamingConflict", resource.Name);
                    Refresh();
                }
                else
                {
                    var conflictMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                    conflictMsgBox.ShowDialogWithInvoke("ErrorRenaming", resource.Name);
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                return;
            }
        }

        /// <summary>
        /// This function is called to create a new folder
        /// </summary>
        /// <param name="name">The name of the folder to be created</param>
        public void CreateNewFolder(String name)
        {
            if (BackStack.Count > 0 && LastBackStackItem().Parent != null)
            {
                // pass name of new folder to service
                try
                {
                    // This will happen only in cases where the "New Folder"
                    // option is excep shown in the folder view
                    var response = ClientService.CreateFolder(LastBackStackItem().Parent, name);
                    HttpStatusCode statusCode = response.StatusCode;

                    if (statusCode == HttpStatusCode.Created)
                    {
                        Refresh(true);
                    }
                    else
                    {
                        Logging.Log(string.Format("CreateNewFolder failed Returned code: {0}", response.StatusCode), Logging.LogLevel.Error);   
                    }
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    // Unauthorized
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Update last login user in data store and view.
                        Logging.LogError("User is not authorized. Logout.");
                        LoginViewManager.Logout();

                        // Show API key error message box.
                        var loginExpiredMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                        loginExpiredMsgBox.ShowDialogWithInvoke("ErrorCreatingFolderLogin");
                    }
                    else if (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        var conflictMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                        conflictMsgBox.ShowDialogWithInvoke("ErrorCreatingFolderConflict");

                        // Refresh current folder
                        CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                    }
                    else
                    {
                        var conflictMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                        conflictMsgBox.ShowDialogWithInvoke("ErrorCreatingFolder");

                        // Refresh current folder
                        CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    return;
                }
            }
        }

        private void ShowFetchingFailedError(string errorId, ref bool skip)
        {
            if (!skip)
            {
                // Do not skip dialog box next time.
                skip = true;
                // There was an error fetching.
                var msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                msgBox.ShowDialogWithInvoke(errorId);
            }
        }

        /// <summary>
        /// This function loads the folder by fetching it from the server
        /// </summary>
        /// <param name="folderId">The folder to be fetched</param>
        public void LoadFolder(string folderId, bool isRenameOrNewFolder = false)
        {
            var errorShown = false;
            // fetch items for this folder
            var item = new BackStackItem { Parent = null, ChildResources = null };

            Task<IBoxResponse<BoxCollection<BoxResource>>> getChildrenTask = null;
            
            getChildrenTask = ClientService.GetFolderItemsAsync(folderId, Constants.FolderFields);
            getChildrenTask.ContinueWith(task =>
                {
                    if (task.Exception == null && task.Result != null &&
                        task.Result.StatusCode == System.Net.HttpStatusCode.OK &&
                        task.Result.ResponseObject != null && task.Result.ResponseObject.entries != null)
                    {
                        item.ChildResources = task.Result.ResponseObject.entries;
                        FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                    }
                    else
                    {
                        HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref errorShown);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());

            // Fetch more folder info for the 'name' of the thing
            Task<IBoxResponse<BoxFolder>> getFolderInfoTask = ClientService.GetFolderInformationAsync(folderId);
            getFolderInfoTask.ContinueWith(task =>
                {
                    if (task.Exception == null && task.Result != null &&
                        task.Result.StatusCode == System.Net.HttpStatusCode.OK &&
                        task.Result.ResponseObject != null)
                    {
                        item.Parent = task.Result.ResponseObject;
                        FolderFetchComplete(item, folderId, isRenameOrNewFolder);
                    }
                    else
                    {
                        HandleFetchFolderError(task.Exception == null ? null : task.Exception.InnerException as BoxException, folderId, ref errorShown);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void HandleFetchFolderError(BoxException innerException, string folderId, ref bool skipErrorDialog)
        {
            if (innerException != null)
            {
                Logging.LogException(innerException, Logging.GetModuleAndMethodName());
                // if user not trust app, logout.
                if (innerException.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Update last login user in data store and view.
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();

                    ShowFetchingFailedError("ErrorFetchingFilesLogin", ref skipErrorDialog);
                    CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                }

                else if (innerException.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // The folder doesnt exist or was deleted: the root is loaded once, by the first of the two requests to fail
                    bool loadRoot = !skipErrorDialog;
                    ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);

                    if (loadRoot)
                        LoadFolder("0");
                    if (LastViewedFolderId.Equals(folderId))
                    {
                        LastViewedFolderId = "0";
                    }
                }
                else
                {
                    ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                    CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
                }
            }
            else
            {
                ShowFetchingFailedError("ErrorFetchingFiles", ref skipErrorDialog);
                CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
            }

        }

        /// <summary>
        /// This function searches the query specified for matching files and folders
        /// </summary>
        /// <param name="keyword">The search query</param>
        public void Search(string keyword)
        {
            // the back stack is changed and the view refreshed on the thread that runs the picker
            SynchronizationContext uiContext = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ => 
            {
                try
                {
                    var response = ClientService.Search(keyword, null, null, Constants.SearchFields);
                    if (response.StatusCode == HttpStatusCode.OK && response.ResponseObject != null && response.ResponseObject.entries != null)
                    {
                        uiContext.Send(state =>
                        {
                            // remove the previous search to just have one search result in the back stack
                            if (BackStack.Count > 0 && LastBackStackItem().Parent == null)
                            { 
                                BackStack.RemoveAt(BackStack.Count - 1);
                            }
                            BackStack.Add(new BackStackItem { ChildResources = response.ResponseObject.entries, SearchKeyword = keyword });
                            // Refresh the view.
                            var handler = this.FolderFetchCompleted;
                            if (handler != null)
                            {
                                handler(this, new SearchEventArgs { Keyword = keyword });
                            }
                        }, null);
                    }
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    // Unauthorized
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Update last login user in data store and view.
                        Logging.LogError("User is not authorized. Logout.");
                        LoginViewManager.Logout();

                        // Show API key error message box.
                        var loginExpiredMsgBox = new BoxMessageBox(MessageBoxButtons.OK);
                        loginExpiredMsgBox.ShowDialogWithInvoke("ErrorFetchingFilesLogin");
                    }
                    else
                    {
                        // There was an error fetching.
                        var msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                        msgBox.ShowDialogWithInvoke("ErrorFetchingFiles");
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    return;
                }
            });
        }

        /// <summary>
        /// This function removes a search result from the back stack to show original folder
        /// </summary>
        public void RemoveSearch()
        {
            if (BackStack.Count > 0 && LastBackStackItem().Parent == null)
            {
                BackTrack();
            }
            else
            {
                CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
            }
        }

        /// <summary>
        /// This is called when back link is activated to show previous folder
        /// </summary>
        public void BackTrack()
        {
            if (BackStack.Count > 1)
            {
                BackStack.RemoveAt(BackStack.Count - 1);
                CommonFunctions.FireEvent(this, this.FolderFetchCompleted);
            }
        }

        /// <summary>
        /// This function is called to refresh the view
        /// </summary>
        public void Refresh(bool isRenameOrNewFolder = false)
        {
            // get folder id at top of the stack
            if (BackStack.Count > 0)
            {
                var currItem = LastBackStackItem();

                // remove the item at the top of the backstack
                BackStack.RemoveAt(BackStack.Count - 1);

                // just reload the item. if there was a search query, the search query will be found in the item
                if (currItem.Parent == null)
                {
                    this.Search(currItem.SearchKeyword);
                }
                else
                {
                    LoadFolder(currItem.Parent.Id, isRenameOrNewFolder);
                }
            }
        }

        public void ShowOpenFilePicker(string folderId = null)
        {
            // first empty the stack
            BackStack.Clear();

            // create the form to be shown
            var filePickerOpenForm = new FilePickerOpenForm();

            // load the root
            if (string.IsNullOrEmpty(folderId))
            {
                folderId = string.IsNullOrEmpty(this.LastViewedFolderId) ? "0" : this.LastViewedFolderId;
            }

            LoadFolder(folderId);

            // show this form
            DialogResult result = filePickerOpenForm.ShowDialog();
            if (result == DialogResult.OK)
            {
                this.FileViewManager.ProcessDownloads(false);
            }
        }

        public void ShowSaveFilePicker(string folderId = null, bool isShareRequest = false, bool isViewRequest = false)
        {
            // first empty the stack
            BackStack.Clear();

            // create the form to be shown
            var filePickerSaveForm = new FilePickerSaveForm(FileViewManager.CurrentFileName(), isShareRequest, isViewRequest);
            
            // load the root
            if (string.IsNullOrEmpty(folderId))
            {
                folderId = string.IsNullOrEmpty(this.LastViewedFolderId) ? "0" : this.LastViewedFolderId;
            }
            
            LoadFolder(folderId);

            // show this form
            DialogResult result = filePickerSaveForm.ShowDialog();
            if (result == DialogResult.OK)
            {
                this.FileViewManager.ProcessUploads();
            }
        }
        #endregion Public Methods

        #region Helper methods

        private FileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<FileViewManager>(); }
        }

        private void FolderFetchComplete(BackStackItem item, string id, bool isRenameOrNewFolder = false)
        {
            // here item.Parent will contain the BoxFolder object of the parent in which we are currently
            // or is null if it is a search
            if (item.Parent != null && item.ChildResources != null)
            {
                // if the stack has a search result at its root and the root folder is being loaded,
                // put the root folder beneath it
                if (BackStack.Count > 0 && BackStack[0].Parent == null && id == "0")
                { 
                    BackStack.Insert(0, item);
                }
                else
                {
                    BackStack.Add(item);
                }
                
                // Fire event
                var handler = this.FolderFetchCompleted;
                if (handler != null)
                {
                    handler(this, isRenameOrNewFolder ? new RenameNewFolderEventArgs() : null);
                }
            }
        }

        #region Properties

        private BoxClientService ClientService
        {
            get { return ServiceLocator.Instance.GetService<BoxClientService>(); }
        }

        private LoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<LoginViewManager>(); }
        }

        #endregion Properties

        #region Private fields
        private bool _dateAsc = true;
        private bool _nameAsc = true;
        private bool _ownerAsc = true;
        private bool _sizeAsc = true;
        #endregion Private fields

        #endregion Helper methods
    }

    /// <summary>
    /// Object in the BackStack
    /// </summary>
    public class BackStackItem
    {
        public string SearchKeyword { get; set; }
        public BoxFolder Parent { get; set; }
        public List<BoxResource> ChildResources { get; set; }
    }

    public class RenameNewFolderEventArgs : EventArgs
    {
        public RenameNewFolderEventArgs()
        {
        }
    }

    /// <summary>
    /// Event arguments for a custom search event
    /// </summary>
    public class SearchEventArgs : EventArgs
    {
        /// <summary>
        /// The query that was searched for
        /// </summary>
        public string Keyword { get; set; }
    }
}
