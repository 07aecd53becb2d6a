namespace Box.Backstage.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Box.FileSharing;
    using Box.FileSharing.Providers.EventStream;
    using Box.FileSharing.Providers.V2;
    using Box.GlobalLibrary;

    /// <summary>
    /// The add-in's client of the Box service: calls the BoxV2 provider with the stored session,
    /// refreshes the session once when the service answers 401, and shapes the answers for the managers.
    /// Errors surface as BoxException with the HTTP status (0 when the service cannot be reached).
    /// </summary>
    public class BoxClientService
    {
        #region Constants

        /// <summary>
        /// The application the latest add-in version is asked for
        /// </summary>
        private const string ApplicationName = "PowerPoint";

        /// <summary>
        /// Items fetched per folder listing request
        /// </summary>
        private const int FolderPageSize = 1000;

        /// <summary>
        /// Events fetched per event stream request
        /// </summary>
        private const int EventPageSize = 500;

        #endregion

        #region Events

        /// <summary>
        /// Raised with FileEventArgs when file information arrives from the service
        /// </summary>
        public event EventHandler NewFileInfoAvailable;

        #endregion

        #region Properties

        /// <summary>
        ///     Data store retrieved from service locator
        /// </summary>
        private static IDataStoreService DataStoreService
        {
            get { return ServiceLocator.Instance.GetService<IDataStoreService>(); }
        }

        /// <summary>
        ///     Box provider retrieved from service locator
        /// </summary>
        private static BoxV2 Client
        {
            get { return ServiceLocator.Instance.GetService<IFileSharingProvider>() as BoxV2; }
        }

        #endregion

        #region User and session

        /// <summary>
        /// Gets the signed-in user.
        /// </summary>
        public IBoxResponse<BoxUser> GetUser()
        {
            return Call(client => client.GetUser());
        }

        /// <summary>
        /// Revokes the stored session's tokens at the service. Failures are logged: signing out goes on locally.
        /// </summary>
        public void Logout()
        {
            var session = DataStoreService.AuthSession;
            try
            {
                if (session != null && !string.IsNullOrEmpty(session.AccessToken))
                {
                    Client.RevokeToken(session.AccessToken);
                    Logging.LogInfo("Logout token revoked");
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            finally
            {
                Client.Session = null;
            }
        }

        #endregion

        #region Add-in version and events

        /// <summary>
        /// Gets the latest version of the add-in the service offers.
        /// </summary>
        public IBoxResponse<BoxAddInVersion> GetLatestVersion()
        {
            return Call(client => client.GetLatestAddInVersion(ApplicationName));
        }

        /// <summary>
        /// Gets the event stream options (the long-poll URL).
        /// </summary>
        public IBoxResponse<EventOptions> EventOptions()
        {
            return Call(client => client.GetEventOptions());
        }

        /// <summary>
        /// Gets the user's recent events of the valid types, newest first, up to Constants.MaxRecentsToFetch.
        /// </summary>
        public IBoxResponse<BoxCollection<Recent>> GetRecentsForUser()
        {
            return Call(client =>
            {
                var recents = new List<Recent>();
                var position = "0";
                IBoxResponse<BoxEventCollection> response = null;
                for (var page = 0; page < 1000; page++)
                {
                    response = client.GetEvents(position, EventPageSize);
                    var chunk = response.ResponseObject;
                    if (chunk == null || chunk.entries == null || chunk.entries.Count == 0)
                    {
                        break;
                    }

                    recents.AddRange(chunk.entries.Where(recent => recent.Source != null && Constants.ValidEventTypes.Contains(recent.EventType)));
                    if (chunk.entries.Count < EventPageSize || string.IsNullOrEmpty(chunk.NextStreamPosition) || chunk.NextStreamPosition == position)
                    {
                        break;
                    }

                    position = chunk.NextStreamPosition;
                }

                recents.Reverse();
                var newest = recents.Take(Constants.MaxRecentsToFetch).ToList();
                Logging.LogDebug("GetRecentsForUser {0} recents", newest.Count);
                return (IBoxResponse<BoxCollection<Recent>>)new BoxResponse<BoxCollection<Recent>>
                {
                    StatusCode = response.StatusCode,
                    ResponseObject = new BoxCollection<Recent> { total_count = newest.Count, entries = newest }
                };
            });
        }

        #endregion

        #region Files

        /// <summary>
        /// Gets a file's information and raises NewFileInfoAvailable with it.
        /// </summary>
        public IBoxResponse<BoxFile> GetFileInformation(string id)
        {
            var response = Call(client => client.GetFile(id));
            if (response.ResponseObject != null)
            {
                NewFileInfoAvailable?.Invoke(this, new FileEventArgs { File = response.ResponseObject });
            }

            return response;
        }

        /// <summary>
        /// Creates or changes the file's shared link; a null request removes the link.
        /// </summary>
        public IBoxResponse<BoxFile> CreateSharedLink(string id, BoxSharedLinkRequest request, bool removeUnsharedAt, List<string> fields)
        {
            return Call(client => client.UpdateSharedLink(id, request, removeUnsharedAt, fields));
        }

        /// <summary>
        /// Downloads the file to path. The task faults with the WebException of a failed request;
        /// with refresh, a 401 refreshes the session once and downloads again.
        /// </summary>
        public Task DownloadFile(string id, string path, CancellationToken token, IBoxProgress<int> progress, bool refresh)
        {
            var session = CurrentSession();
            return Task.Run(() =>
            {
                try
                {
                    Client.DownloadFile(id, path, token, progress);
                }
                catch (WebException ex) when (refresh && (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (!TryRefreshSession(session))
                    {
                        throw;
                    }

                    CurrentSession();
                    Client.DownloadFile(id, path, token, progress);
                }
            }, token);
        }

        /// <summary>
        /// Uploads a new file into the folder; the task faults with BoxException.
        /// </summary>
        public Task<IBoxResponse<BoxFile>> UploadFile(string path, string name, BoxFolder folder, CancellationToken token, IBoxProgress<int> progress)
        {
            return Task.Run(() => Call(client => client.UploadFile(path, name, folder.Id, token, progress)), token);
        }

        /// <summary>
        /// Uploads a new version of the file; the task faults with BoxException.
        /// </summary>
        public Task<IBoxResponse<BoxFile>> UploadNewVersion(string path, string name, string fileId, CancellationToken token, IBoxProgress<int> progress)
        {
            return Task.Run(() => Call(client => client.UploadNewVersion(path, name, fileId, token, progress)), token);
        }

        /// <summary>
        /// Locks the file for the user, until expiresAt (null: no expiry).
        /// </summary>
        public IBoxResponse<BoxFile> Lock(string id, DateTime? expiresAt)
        {
            return Call(client => client.LockFile(id, expiresAt));
        }

        /// <summary>
        /// Removes the file's lock.
        /// </summary>
        public IBoxResponse<BoxFile> Unlock(string id)
        {
            return Call(client => client.UnlockFile(id));
        }

        /// <summary>
        /// Renames a file.
        /// </summary>
        public IBoxResponse<BoxFile> RenameFile(BoxFile file, string name)
        {
            return Call(client => client.RenameFile(file.Id, name));
        }

        #endregion

        #region Folders and search

        /// <summary>
        /// Deletes a file, or a folder with its content.
        /// </summary>
        public IBoxResponse<bool> Delete(BoxResource resource)
        {
            return resource is BoxFolder
                       ? Call(client => client.DeleteFolder(resource.Id, true))
                       : Call(client => client.DeleteFile(resource.Id));
        }

        /// <summary>
        /// Renames a folder.
        /// </summary>
        public IBoxResponse<BoxFolder> RenameFolder(BoxFolder folder, string name)
        {
            return Call(client => client.RenameFolder(folder.Id, name));
        }

        /// <summary>
        /// Creates a folder in the parent (201 Created).
        /// </summary>
        public IBoxResponse<BoxFolder> CreateFolder(BoxFolder parent, string name)
        {
            return Call(client => client.CreateFolder(parent.Id, name));
        }

        /// <summary>
        /// Gets all items of a folder; the task faults with BoxException.
        /// </summary>
        public Task<IBoxResponse<BoxCollection<BoxResource>>> GetFolderItemsAsync(string id, List<string> fields)
        {
            return Task.Run(() => Call(client =>
            {
                var response = client.GetFolderItems(id, FolderPageSize, 0, fields);
                var items = response.ResponseObject;
                while (items?.entries != null && items.entries.Count < items.total_count)
                {
                    var page = client.GetFolderItems(id, FolderPageSize, items.entries.Count, fields).ResponseObject;
                    if (page?.entries == null || page.entries.Count == 0)
                    {
                        break;
                    }

                    items.entries.AddRange(page.entries);
                }

                return response;
            }));
        }

        /// <summary>
        /// Gets a folder's information; the task faults with BoxException.
        /// </summary>
        public Task<IBoxResponse<BoxFolder>> GetFolderInformationAsync(string id)
        {
            return Task.Run(() => Call(client => client.GetFolder(id)));
        }

        /// <summary>
        /// Searches the user's items by name, up to Constants.MaxSearchResult (or limit) from offset.
        /// </summary>
        public IBoxResponse<BoxCollection<BoxResource>> Search(string query, int? limit, int? offset, List<string> fields)
        {
            return Call(client => client.Search(query, limit ?? Constants.MaxSearchResult, offset ?? 0, fields));
        }

        #endregion

        #region Session handling

        /// <summary>
        /// Makes the call with the stored session; on 401 refreshes the session once and calls again.
        /// </summary>
        private static T Call<T>(Func<BoxV2, T> call)
        {
            var session = CurrentSession();
            try
            {
                return call(Client);
            }
            catch (BoxException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logging.LogInfo("Call got 401, refreshing the session");
                if (!TryRefreshSession(session))
                {
                    throw;
                }

                CurrentSession();
                return call(Client);
            }
        }

        /// <summary>
        /// Hands the stored session to the provider; throws 401 when nobody is signed in.
        /// </summary>
        private static OAuthSession CurrentSession()
        {
            var session = DataStoreService.AuthSession;
            if (session == null)
            {
                throw new BoxException("unauthorized: no session") { StatusCode = HttpStatusCode.Unauthorized };
            }

            Client.Session = session;
            return session;
        }

        /// <summary>
        /// Refreshes the session that got a 401 under the refresh mutex and stores the new one.
        /// Returns false when the service refuses the refresh token.
        /// </summary>
        private static bool TryRefreshSession(OAuthSession used)
        {
            using (var mutex = new Mutex(false, Constants.RefreshMutex))
            {
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // the mutex is ours now
                }

                try
                {
                    var current = DataStoreService.AuthSession;
                    var userId = DataStoreService.CurrentUserId;
                    if (current == null || userId == null)
                    {
                        return false;
                    }

                    if (!string.Equals(current.AccessToken, used.AccessToken, StringComparison.Ordinal))
                    {
                        Logging.LogInfo("TryRefreshSession session already refreshed");
                        return true;
                    }

                    var response = Client.RefreshSession(used.RefreshToken);
                    DataStoreService.ReplaceAndSaveAuthSession(response.ResponseObject, userId);
                    Logging.LogInfo("TryRefreshSession session refreshed");
                    return true;
                }
                catch (BoxException ex) when (ex.StatusCode != 0)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    return false;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        #endregion
    }
}
