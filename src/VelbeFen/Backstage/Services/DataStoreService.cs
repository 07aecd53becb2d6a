/*
 * Keeps per-user settings, a capped list of recent files and an encrypted OAuth token pair as XML
 * files, one folder per user id under a root folder in local application data. File access is
 * guarded by a system-wide named mutex so that several processes can share the same files. A
 * FileSystemWatcher on the root reloads the in-memory copies when another process rewrites
 * settings.xml or a session.xml file, and raises SessionChanged when the token changes. At startup
 * the user whose session.xml was written most recently becomes current, and LoadDataForUser
 * switches to a given user. Logging out writes empty tokens and clears the in-memory state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using Box.Backstage.Models;
using Box.Backstage.Utils;
using Box.Cryptography;

namespace Box.Backstage.Services
{
    public class DataStoreService : IDataStoreService
    {
        #region Private variables

        /// <summary>
        /// Root folder for all user subfolders; it is fixed in the constructor before any other
        /// member uses it.
        /// </summary>
        private readonly string _appDataPath;
        /// <summary>
        /// Watches every *.xml file below the root. Methods that write session.xml turn off its
        /// events while they work so that their own writes do not come back as change
        /// notifications.
        /// </summary>
        private FileSystemWatcher _sessionWatcher;
        /// <summary>
        /// Named mutex shared by every process that opens the same name. Because a mutex can be
        /// re-entered by the thread that owns it, nested calls such as LoadLastUsedData into
        /// UnloadDataAndRemoveToken can take it again, as long as each wait is matched by one
        /// release.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Set only by LoadDataForUser. It stays null after the startup load, which stops the
        /// Create* methods from writing default files.
        /// </summary>
        private BoxUser _user;
        /// <summary>
        /// Lets LoadSettings fall back to defaults only once. After the first fallback it is set to
        /// false and nothing in this class sets it back, so later read failures on this instance
        /// rethrow.
        /// </summary>
        private bool _retryReadingSettings = true;

        #endregion

        public string CurrentUserId { get; private set; }
        
        public UserSettings Settings { get; private set; }

        public OAuthSession AuthSession { get; private set; }

        public List<LocalRecent> LocalRecents { get; private set; }

        public event EventHandler SessionChanged;
        public event EventHandler LocalRecentReadComplete;

        /// <summary>
        /// Returns the user's FilesFolder path and creates the folder if needed. It returns an
        /// empty string if the folder cannot be created, so callers must check for that.
        /// </summary>
        public string FilesDownloadPath()
        {
            var tempPath = Path.Combine(UserDataPath, "FilesFolder");
            var downloadFilesDirInfo = new DirectoryInfo(tempPath);

            if (!downloadFilesDirInfo.Exists)
            {
                try
                {
                    downloadFilesDirInfo.Create();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    return string.Empty;
                }
            }
            return tempPath;
        }

        /// <summary>
        /// Same pattern as FilesDownloadPath, but for the user's Temp folder. DeleteStaleFiles
        /// clears both folders.
        /// </summary>
        public string TempFolderPath()
        {
            var tempPath = Path.Combine(UserDataPath, "Temp");
            var downloadFilesDirInfo = new DirectoryInfo(tempPath);

            if (!downloadFilesDirInfo.Exists)
            {
                try
                {
                    downloadFilesDirInfo.Create();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    return string.Empty;
                }
            }
            return tempPath;
        }
        /// <summary>
        /// Instantiates the Account settings for the Add-In, and firsts loads the last used user's settings
        /// </summary>
        public DataStoreService()
        {
            // The mutex must exist before the root folder is created under it and before
            // LoadLastUsedData waits on it.
            SetUpMutex();
            this._appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Box\\Box for Office");
            try
            {
                var directoryInfo = new DirectoryInfo(_appDataPath);
                GetMutex();
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
                ReleaseMutex();

                // The watcher is started before LoadLastUsedData, so changes made by other
                // processes while the first load runs can already raise events.
                SetUpFileWatcher();
                LoadLastUsedData();
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, which can leave the service built with no
                // current user, settings or session.
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Stores the authentication token, and loads the data files for the specified user if they exist, or creates them
        /// if they don't.
        /// </summary>
        /// <param name="user"></param>
        public void LoadDataForUser(BoxUser user, OAuthSession session)
        {
            // Holds the mutex for the whole switch, so other processes never see a half-created
            // user folder.
            GetMutex();
            try
            {
                // Stops notifications for this process's own writes to settings.xml and
                // session.xml while the user is switched. The finally block turns them back on.
                _sessionWatcher.EnableRaisingEvents = false;
                this.CurrentUserId = user.Id;
                _user = user;

                var userDirectoryInfo = new DirectoryInfo(UserDataPath);
                if (!userDirectoryInfo.Exists)
                {
                    // A new user gets an empty session.xml, default settings and an empty recents
                    // file. Default creation works here because _user was set just above.
                    userDirectoryInfo.Create();
                    using (File.Create(AuthPath)) { }
                    CreateDefaultSettingsAndRecents();
                }
                else
                {
                    try
                    {
                        LoadSettingsAndRecents();
                    }
                    catch (Exception ex)
                    {
                        // If the stored files cannot be read, the given session is dropped.
                        // AuthSession then becomes null, and saving it writes empty tokens,
                        // because Encrypt turns null into an empty string. The next token load
                        // therefore treats the user as logged out.
                        session = null;
                        Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    }
                }

                AuthSession = session;
                SaveCurrentAuthSessionToFile();
            }
            finally
            {
                ReleaseMutex();
                _sessionWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Ignores the session unless userId matches the current user. For example, a refresh that
        /// finishes after a switch to another user is not saved under the new user's folder.
        /// </summary>
        public void ReplaceAndSaveAuthSession(OAuthSession session, string userId)
        {
            if (userId.Equals(this.CurrentUserId))
            {
                GetMutex();
                AuthSession = session;
                SaveCurrentAuthSessionToFile();
                this._mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Logs out: writes empty tokens to the current session.xml, then clears all Temp and
        /// FilesFolder contents and all recents files in every user folder. The in-memory state is
        /// cleared even if a step fails.
        /// </summary>
        public void UnloadDataAndRemoveToken()
        {
            try
            {
                // GetMutex sits inside the try, so the release in finally runs on every path. When
                // this is called from LoadLastUsedData or watcher_Changed, the thread already owns
                // the mutex and enters it a second time.
                GetMutex();
                DeleteAuthSessionFromFile();
                DeleteStaleFiles(true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            finally
            {
                this.Settings = null;
                this.LocalRecents = null;
                this.CurrentUserId = null;
                this.AuthSession = null;
                this._mutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Writes the in-memory Settings to the current user's settings.xml. The path comes from
        /// CurrentUserId, not from the userId argument. Save failures are logged and the mutex is
        /// still released.
        /// </summary>
        public void SaveCurrentSettings(string userId)
        {
            GetMutex();
            var outputPath = Path.Combine(this._appDataPath, this.CurrentUserId, "settings.xml");
            try
            {
                ObjectXMLSerializer<UserSettings>.Save(this.Settings, outputPath, new[] { typeof(UserSettings) });
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Recents are always stored in pptRecents.xml and always use the in-memory LocalRecents
        /// list.
        /// </summary>
        public void AddAndSaveRecent(LocalRecent recent, string userId)
        {
            AddAndSaveRecent(recent, "pptRecents.xml", this.LocalRecents, userId);
        }

        /// <summary>
        /// Applies to every user folder, not just the current one. With the default false, only
        /// files older than two days are removed and recents are kept. With true, everything is
        /// removed, including the recents files. All errors are swallowed.
        /// </summary>
        public void DeleteStaleFiles(bool deleteCompleteHistory = false)
        {
            try
            {
                var appData = new DirectoryInfo(_appDataPath);
                if (appData.Exists)
                {
                    // Delete files in each user directory in the root folder
                    foreach (var userDirectory in appData.EnumerateDirectories())
                    {
                        var userTempPath = Path.Combine(userDirectory.FullName, "Temp");
                        var userFilesFolderPath = Path.Combine(userDirectory.FullName, "FilesFolder");
                        DeleteTempFiles(userTempPath, true, deleteCompleteHistory ? 0 : 2);
                        DeleteTempFiles(userFilesFolderPath, true, deleteCompleteHistory ? 0 : 2);
                        if (deleteCompleteHistory) // Delete only when we log out. Order is important
                        {
                            DeleteRecentsFiles(userDirectory.FullName);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes files whose last write is older than daysToKeep days. For example, with
        /// daysToKeep 2, a file written three days ago goes and one written yesterday stays; with
        /// 0, every file written before now goes. When deleteParent is true, the file's whole
        /// folder is removed instead. For a file lying directly in folderPath, that folder is
        /// folderPath itself.
        /// </summary>
        private static void DeleteTempFiles(string folderPath, bool deleteParent, int daysToKeep)
        {
            var tempUploadsDir = new DirectoryInfo(folderPath);
            if (tempUploadsDir.Exists)
            {
                // Find files in this directory and subdirectories
                foreach (var file in tempUploadsDir.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    var fileDirName = file.DirectoryName;
                    var fileDir = new DirectoryInfo(fileDirName);
                    if (file.LastWriteTime < DateTime.Now.AddDays(-daysToKeep))
                    {
                        // If an earlier file in the same folder already caused the folder to be
                        // removed, Exists is false and the code falls back to deleting the single
                        // file.
                        if (deleteParent && fileDir.Exists)
                        {
                            CommonFunctions.DeleteFolder(fileDirName);
                        }
                        else
                        {
                            CommonFunctions.DeleteFile(file.FullName);
                        }
                    }
                }
            }
        }

        private static void DeleteRecentsFiles(string folderPath)
        {
            // Find recents files - only in one subdirectory
            var tempUploadsDir = new DirectoryInfo(folderPath);
            if (tempUploadsDir.Exists)
            {
                // Matches every name ending in Recents.xml, which includes pptRecents.xml.
                // Subfolders are not searched.
                foreach (var file in tempUploadsDir.EnumerateFiles("*Recents.xml", SearchOption.TopDirectoryOnly))
                {
                    CommonFunctions.DeleteFile(file.FullName);
                }
            }
        }

        private void CreateDefaultRecents()
        {
            try
            {
                // The in-memory list is reset even when no file is written, so LocalRecents is
                // never null after a failed load.
                LocalRecents = new List<LocalRecent>();
                if (_user != null) // To prevent using empty login attached to the app
                {
                    // Creates or empties the file before serialising the empty list into it.
                    using (File.Create(RecentsPath)) { }
                    ObjectXMLSerializer<List<LocalRecent>>.Save(LocalRecents, RecentsPath);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        private void CreateDefaultSettings()
        {
            try
            {
                if (_user != null) // To prevent using empty login attached to the app
                {
                    using (File.Create(SettingsPath)) { }
                    // Registry values are read only when a default settings file is created. After
                    // that, the file is the only source.
                    this.Settings = GetDefaultSettings(this._user.Login);
                    ObjectXMLSerializer<UserSettings>.Save(this.Settings, SettingsPath);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        private void CreateDefaultSettingsAndRecents()
        {
            CreateDefaultSettings();
            CreateDefaultRecents();
        }

        /// <summary>
        /// Moves the recent to the front of the list. Any entry with the same source id or the same
        /// path (ignoring case) is removed first, and at most 20 entries are kept.
        /// </summary>
        private void AddAndSaveRecent(LocalRecent recent, string fileName, List<LocalRecent> recentsList, string userId)
        {
            if (userId.Equals(this.CurrentUserId))
            {
                for (var i = 0; i < recentsList.Count; i++)
                {
                    // Checks if shared or collaborated is already there - if so, remove it here. Can't just check == since these objects are different
                    if ((recentsList[i].Recent.Source.Id == recent.Recent.Source.Id) || string.Equals(recentsList[i].FullPath, recent.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The i-- steps back after a removal so the item that moved into slot i is
                        // checked next.
                        recentsList.RemoveAt(i--);
                    }
                }
                // After duplicates are removed, a full list drops its last (oldest) entry. For
                // example, 20 entries plus a new item gives 19 plus 1, which is 20 again. A
                // re-added item that matched an existing entry leaves 19 in place, so nothing is
                // dropped.
                if (recentsList.Count >= 20)
                {
                    recentsList.RemoveAt(recentsList.Count - 1);
                }
                recentsList.Insert(0, recent);
                var outputPath = Path.Combine(this._appDataPath, this.CurrentUserId, fileName);
                // Only the file write is under the mutex. The list has already been changed in
                // memory.
                GetMutex();
                try
                {
                    // BoxFile is passed as an extra known type so that the serialiser can handle
                    // recents holding that type.
                    ObjectXMLSerializer<List<LocalRecent>>.Save(recentsList, outputPath, new[] { typeof(BoxFile) });
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Makes the user whose session.xml was written most recently the current user, then loads
        /// their settings, recents and token. If loading fails, it logs out, which also clears all
        /// temp and recents files. Runs in the constructor and when another user folder's
        /// session.xml changes.
        /// </summary>
        private void LoadLastUsedData()
        {
            GetMutex();
            Logging.LogDebug("LoadLastUsedData");
            // Returns null only when the root folder has no subfolders.
            var lastAccessedDirectory = GetLastAccessedUserDirectory();
            if (lastAccessedDirectory != null)
            {
                CurrentUserId = lastAccessedDirectory.Name;
                Logging.LogDebug("CurrentUserId = {0}", CurrentUserId);
                try
                {
                    LoadSettingsAndRecents();
                    // Settings must load without throwing before the token is read. A settings
                    // failure skips the token and goes to the logout path.
                    LoadAuthTokenFromFile();
                }
                catch (Exception ex)
                {
                    UnloadDataAndRemoveToken();
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
            }
            else
            {
                Logging.LogDebug("lastAccessedDirectory is null");
            }
            Logging.LogDebug("Exit");
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Loads the token pair and decrypts it into a new OAuthSession. If either token is missing
        /// or blank, or the read fails, AuthSession becomes null. The empty strings written at
        /// logout land in this branch.
        /// </summary>
        private void LoadAuthTokenFromFile()
        {
            try
            {
                Logging.LogDebug("LoadAuthTokenFromFile");
                var encryptedSession = ObjectXMLSerializer<OAuthSession>.Load(AuthPath, new[] { typeof(OAuthSession) });
                if (encryptedSession != null && !string.IsNullOrWhiteSpace(encryptedSession.AccessToken)
                    && !string.IsNullOrWhiteSpace(encryptedSession.RefreshToken))
                {
                    // A new object is assigned on every successful load. watcher_Changed relies on
                    // this to detect a change by comparing references.
                    AuthSession = new OAuthSession
                                      {
                                          AccessToken = Decrypt(encryptedSession.AccessToken),
                                          RefreshToken = Decrypt(encryptedSession.RefreshToken),
                                      };
                }
                else
                {
                    AuthSession = null;
                    Logging.LogInfo(
                        $"LoadAuthTokenFromFile Information is missing. User has logged out. encryptedSession = {encryptedSession != null}, encryptedSession.AccessToken = {encryptedSession != null && string.IsNullOrWhiteSpace(encryptedSession.AccessToken)}, encryptedSession.RefreshToken = {encryptedSession != null && string.IsNullOrWhiteSpace(encryptedSession.RefreshToken)}");
                }
                Logging.LogDebug("Exit");
            }
            catch (Exception ex)
            {
                AuthSession = null;
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// If the read fails and a user is logged in on this instance, default files are written
        /// and the read is tried once more. Otherwise the exception is rethrown to the caller,
        /// which treats it as a failed load.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                Settings = ObjectXMLSerializer<UserSettings>.Load(SettingsPath, new[] { typeof(UserSettings) });
            }
            catch (Exception)
            {
                // File is corrupted, or doesn't exist
                if (_user != null && _retryReadingSettings) // To prevent using empty login attached to the app
                {
                    // This also resets the recents file, so a damaged settings file costs the user
                    // their recent list too.
                    CreateDefaultSettingsAndRecents();
                    _retryReadingSettings = false;
                    LoadSettings();
                }
                else
                {
                    throw;
                }
            }
        }

        private void LoadRecents()
        {
            try
            {
                // On success, LocalRecentReadComplete is raised with null event args. On any
                // failure, the list is reset to empty and no event is raised.
                LocalRecents = ObjectXMLSerializer<List<LocalRecent>>.Load(RecentsPath, new[] { typeof(BoxFile) });
                if (this.LocalRecentReadComplete != null)
                {
                    this.LocalRecentReadComplete(this, null);
                }
            }
            catch
            {
                CreateDefaultRecents();
            }
        }

        private void LoadSettingsAndRecents()
        {
            Logging.LogDebug("LoadSettingsAndRecents");
            LoadSettings();
            LoadRecents();
            Logging.LogDebug("Exit");
        }

        private void SaveCurrentAuthSessionToFile()
        {
            // Events are turned off so this process does not react to its own write. Callers hold
            // the mutex.
            _sessionWatcher.EnableRaisingEvents = false;
            var authPath = Path.Combine(this._appDataPath, this.CurrentUserId, "session.xml");
            // The encryption is done on a separate object, so AuthSession keeps its plain tokens
            // in memory.
            var encryptedSession = new OAuthSession
                                       {
                                           AccessToken = Encrypt(AuthSession?.AccessToken),
                                           RefreshToken = Encrypt(AuthSession?.RefreshToken),
                                       };
            try
            {
                ObjectXMLSerializer<OAuthSession>.Save(encryptedSession, authPath, new[] { typeof(OAuthSession) });
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            _sessionWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Overwrites the tokens with empty strings instead of deleting the file. The user folder
        /// keeps its session.xml and, with a new write time, stays a candidate in
        /// GetLastAccessedUserDirectory.
        /// </summary>
        private void DeleteAuthSessionFromFile()
        {
            _sessionWatcher.EnableRaisingEvents = false;
            if (!string.IsNullOrEmpty(CurrentUserId))
            {
                var authPath = Path.Combine(this._appDataPath, this.CurrentUserId, "session.xml");
                try
                {
                    var encryptedSession = new OAuthSession
                                               {
                                                   AccessToken = string.Empty,
                                                   RefreshToken = string.Empty,
                                               };
                    ObjectXMLSerializer<OAuthSession>.Save(encryptedSession, authPath, new[] { typeof(OAuthSession) });
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
            }
            _sessionWatcher.EnableRaisingEvents = true;
        }

        private string Decrypt(string str)
        {
            using (var cryptographer = new Cryptographer())
            {
                // A blank input gives an empty string without calling the cryptographer.
                return string.IsNullOrWhiteSpace(str) ? string.Empty : cryptographer.Decrypt(str);
            }
        }

        private string Encrypt(string str)
        {
            using (var cryptographer = new Cryptographer())
            {
                // Only null is passed over. An empty string still goes to the cryptographer.
                return str == null ? string.Empty : cryptographer.Encrypt(str);
            }
        }

        private void SetUpFileWatcher()
        {
            // Only Changed is handled. Files that are created, deleted or renamed raise nothing
            // here.
            _sessionWatcher = new FileSystemWatcher
                                  {
                                      Path = _appDataPath,
                                      IncludeSubdirectories = true,
                                      Filter = "*.xml",
                                      EnableRaisingEvents = true,
                                  };
            _sessionWatcher.Changed += watcher_Changed;
        }

        /// <summary>
        /// Sorts each change into three cases. The current user's settings are reloaded. The
        /// current user's token is reloaded and SessionChanged is raised only if AuthSession
        /// changed. Any other session.xml means another user logged in, so the latest user is
        /// reloaded and SessionChanged is always raised. Events stay off until the finally block.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                Logging.LogInfo("Filename = {0}", e.Name);
                _sessionWatcher.EnableRaisingEvents = false;
                EventHandler handler = null;
                // SettingsPath and AuthPath are empty strings when there is no current user, so
                // only the third case can match then.
                if (e.FullPath.Equals(SettingsPath))
                {
                    Logging.LogInfo("Settings changed. Update settings and recents");

                    GetMutex();
                    try
                    {
                        LoadSettingsAndRecents();
                    }
                    catch (Exception ex)
                    {
                        // The thread already owns the mutex here, so the nested acquire inside
                        // UnloadDataAndRemoveToken is a re-entry.
                        UnloadDataAndRemoveToken();
                        Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    }
                    ReleaseMutex();
                }
                else if (e.FullPath.Equals(AuthPath))
                {
                    Logging.LogInfo("session in current user directory changed. Session was refreshed, user logged out, or same user logged back in");
                    var previousSession = AuthSession;
                    GetMutex();
                    LoadAuthTokenFromFile();
                    ReleaseMutex();
                    // For example, if the session was null and the file still holds empty tokens,
                    // both are null and no event is raised. Any successful load creates a new
                    // object, so the event fires.
                    handler = (!ReferenceEquals(AuthSession, previousSession)) ? this.SessionChanged : null;
                }
                else if (e.Name.EndsWith("session.xml")) // Looks for session file in any other user directory (for logout etc.)
                {
                    Logging.LogInfo("session in another user directory changed. So new user logged in");
                    // LoadLastUsedData takes and releases the mutex itself, so none is taken here.
                    LoadLastUsedData();
                    handler = this.SessionChanged;
                }

                // The event is raised after the mutex has been released, so handlers can call back
                // into the service.
                handler?.Invoke(this, null);
                Logging.LogDebug("Exit");
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            finally
            {
                _sessionWatcher.EnableRaisingEvents = true;
            }
        }

        private void SetUpMutex()
        {
            try
            {
                // Opens the mutex if another process already created it. Otherwise it is created
                // without being owned.
                _mutex = Mutex.OpenExisting("VelbeFenSettingsMutex");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                _mutex = new Mutex(false, "VelbeFenSettingsMutex");
            }
        }

        private void GetMutex()
        {
            try
            {
                // Blocks with no timeout. If WaitOne throws AbandonedMutexException, this thread
                // still becomes the owner, so going on as normal keeps the acquire and release
                // calls paired.
                _mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // do nothing
            }
        }

        private void ReleaseMutex()
        {
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Picks the subfolder whose session.xml has the latest write time. For a missing file,
        /// FileInfo reports the earliest possible time, so any subfolder can be chosen if nothing
        /// newer exists. The result is null only when the root is missing or has no subfolders.
        /// </summary>
        private DirectoryInfo GetLastAccessedUserDirectory()
        {
            FileInfo lastAccessedFile = null;
            var directoryInfo = new DirectoryInfo(_appDataPath);
            if (directoryInfo.Exists)
            {
                foreach (var subDirInfo in directoryInfo.EnumerateDirectories())
                {
                    var authFileInfo = new FileInfo(Path.Combine(subDirInfo.FullName, "session.xml"));
                    if (lastAccessedFile == null || authFileInfo.LastWriteTime > lastAccessedFile.LastWriteTime)
                    {
                        lastAccessedFile = authFileInfo;
                    }
                }
            }
            return lastAccessedFile != null ? lastAccessedFile.Directory : null;
        }

        /// <summary>
        /// An empty string when there is no current user. SettingsPath, AuthPath and RecentsPath
        /// follow it and are empty too in that case.
        /// </summary>
        private string UserDataPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CurrentUserId))
                {
                    return Path.Combine(_appDataPath, CurrentUserId);
                }
                return string.Empty;
            }
        }

        private string SettingsPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, "settings.xml");
                }
                return string.Empty;
            }
        }

        private string AuthPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, "session.xml");
                }
                return string.Empty;
            }
        }

        private string RecentsPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, "pptRecents.xml");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets up a new settings file for the default settings.
        /// The values are to be updated with those in the registry for the corresponding setting if they exist.
        /// </summary>
        /// <returns></returns>
        private UserSettings GetDefaultSettings(string login)
        {
            // Folder mode is always CustomEachTime. Every other value is taken from the registry
            // if it is present there, or else from the default shown.
            var settings =
                new UserSettings
                    {
                        Login = login,
                        FolderSettings = FolderSettings.CustomEachTime,
                        MinFileSize = GetStrSetting("MinFileSize", "0"),
                        SendFilesUsingBox = GetBoolSetting("SendFilesUsingBox", true),
                        FileTypesToExclude = GetStrSetting("FileTypesToExclude", string.Empty),
                        SendOnlyFilesAbove = GetBoolSetting("SendOnlyFilesAbove", false),
                        ExcludeFileTypes = GetBoolSetting("ExcludeFileTypes", false),
                        AskBeforeSend = GetBoolSetting("AskBeforeSend", true),
                        CheckUpdates = GetBoolSetting("CheckUpdates", true),
                        DisableUpdatesLink = GetBoolSetting("DisableUpdatesLink", false),
                        CustomFolderLocation = GetStrSetting("CustomFolderLocation", "0"),
                        EnableDetailedLogging = GetBoolSetting("EnableDetailedLogging", true),
                    };
            return settings;
        }

        /// <summary>
        /// Attempts to retrieve the specified registry setting, and returns its value if it exists
        /// If an exception is encountered while reading the registry, defaultValue is returned
        /// </summary>
        private static string GetStrSetting(string name, string defaultValue)
        {
            try
            {
                if (RegistryUtils.GetCurrentUserSubKeyValue(@"Software\Microsoft\Office\12.0\User Settings\Box.OutLook_AddIn", name, out string value)
                    && !string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            return defaultValue;
        }

        /// <summary>
        /// Attempts to retrieve the specified registry setting, and returns true or false if it exists
        /// If an exception is encountered while reading the registry, defaultValue is returned
        /// </summary>
        private static bool GetBoolSetting(string name, bool defaultValue)
        {
            try
            {
                if (RegistryUtils.GetCurrentUserSubKeyValue(@"Software\Microsoft\Office\12.0\User Settings\Box.OutLook_AddIn", name, out string value)
                    && !string.IsNullOrEmpty(value))
                {
                    if (bool.TryParse(value, out bool boolValue))
                    {
                        return boolValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            return defaultValue;
        }
    }
}
