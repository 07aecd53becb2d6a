/*
 * Keeps the lists of recent documents and their parent folders that the ribbon reads, and rebuilds
 * them on a thread-pool thread after each sign-in or on request. Server recents are kept only if
 * they are supported files the current user created. They are deduplicated by id and cut to ten,
 * then local recents missing from that set are slotted in by creation time. The folders are the
 * distinct parents of the resulting files. Reads and rebuilds lock on _recentFolders and readers
 * get copies; RecentsRefreshCompleted follows an OK rebuild and most failures, a 401 logs out
 * instead, and a non-OK reply without an exception fires nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    /// <summary>
    ///     Manager class for Recents view
    /// </summary>
    public class RecentsViewManager
    {
        #region Private Variables

        /// <summary>
        /// Ids already accepted during the current build; it is replaced at the start of each
        /// BuildRecentFilesAndFolders and filled by IsUniqueRecent from inside the query.
        /// </summary>
        HashSet<string> _uniqueRecents;
       
        // also guards both lists: a refresh or a sign-in changes them on another thread than the ribbon's readers
        private readonly List<BoxResource> _recentFolders = new List<BoxResource>();
        /// <summary>
        /// Reassigned by MergeLocalGlobalRecents rather than only cleared, so it cannot serve as
        /// the lock object itself.
        /// </summary>
        private List<BoxResource> _recentFiles = new List<BoxResource>();

        #endregion

        #region Events

        public event EventHandler RecentsRefreshCompleted;

        #endregion

        /// <summary>
        /// Uses the locator's LoginViewManager, so only sign-ins reported by that instance trigger
        /// a fetch.
        /// </summary>
        public RecentsViewManager()
        {
            // Handling login events
            LoginViewManager.UserLoggedIn += LoginViewManager_LoginCompleted;
        }

        #region Public Properties

        public List<BoxResource> RecentFiles
        {
            get
            {
                lock (_recentFolders)
                {
                    // Filters by document type again at read time, because files merged in from
                    // local recents skip the type check made on server recents.
                    return _recentFiles.Where(recent => CommonFunctions.IsSupportedDocumentType(recent.Name)).ToList();
                }
            }
        }

        public List<BoxResource> RecentFolders
        {
            get
            {
                lock (_recentFolders)
                {
                    return _recentFolders.ToList();
                }
            }
        }

        #endregion

        #region Public Methods

        public void FetchRecents()
        {
            // Returns at once; results arrive through RecentsRefreshCompleted, raised on the pool
            // thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    var response = ClientService.GetRecentsForUser();

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        lock (_recentFolders)
                        {
                            // The build clears and refills both lists in several steps, so it runs
                            // under the lock to keep readers from seeing them half done.
                            BuildRecentFilesAndFolders(response.ResponseObject);
                        }

                        // Raised after the lock is released, so listeners reading the lists from
                        // another thread are not blocked.
                        CommonFunctions.FireEvent(this, RecentsRefreshCompleted);
                    }
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        // No refresh event here; Logout fires UserLoggedOut instead.
                        LoginViewManager.Logout();
                    }
                    else
                    {
                        CommonFunctions.FireEvent(this, RecentsRefreshCompleted);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    CommonFunctions.FireEvent(this, RecentsRefreshCompleted);
                }
            });
        }

        #endregion

        #region Private Methods

        private void LoginViewManager_LoginCompleted(object sender, EventArgs e)
        {
            lock (_recentFolders)
            {
                // Clearing first means readers see empty lists rather than the previous user's
                // recents while the fetch runs.
                _recentFiles.Clear();
                _recentFolders.Clear();
            }
            FetchRecents();
        }

        /// <summary>
        /// Build recent file & folder lists from origenal box item: item.Source
        /// </summary>
        /// <param name="recents">The Recents from origenal REST call</param>
        private void BuildRecentFilesAndFolders(BoxCollection<Recent> recents)
        {
            // Login of the signed-in user from settings; server recents created by anyone else are
            // dropped, and none are kept if this is null.
            var currentUser = DataStoreService.Settings.Login;

            _recentFiles.Clear();
            _recentFolders.Clear();
            // Must be reset before the query, which calls IsUniqueRecent and fills this set only
            // for entries that pass the earlier filters.
            _uniqueRecents = new HashSet<string>();

            var boxRecents = new List<Recent>();
            if (recents != null && recents.entries != null && currentUser != null)
            {
                boxRecents.AddRange(from recent in recents.entries
                                    where recent.Source != null &&
                                          recent.CreatedBy.Login.Equals(currentUser) &&
                                          (recent.Source.Name != null 
                                          && recent.Source.Type == ResourceType.File
                                          && CommonFunctions.IsSupportedDocumentType(recent.Source.Name))
                                          && IsUniqueRecent(recent)
                                    select recent);
            }

            // Merge global recents with local recents
            var newRecents =  boxRecents.Take(10).ToList();
            // The ten-entry cap applies only to server recents; local ones merged in can make the
            // file list longer than ten.
            MergeLocalGlobalRecents(newRecents, GetLocalRecents());

            // Construct recent folders
            ConstructRecentFolders();
        }

        /// <summary>
        ///  Construct recent folders from the recent files list. _recentFiles will get modified in a previous step to merge local recent files.
        /// </summary>
        private void ConstructRecentFolders()
        {
            var ids = new HashSet<string>();

            _recentFiles.ForEach(file =>
            {
                // The first file to name a parent wins, so folders come out in the order their
                // first file appears in the list.
                if (file.Parent != null && file.Parent.Id != null && !ids.Contains(file.Parent.Id))
                {
                    ids.Add(file.Parent.Id);
                    _recentFolders.Add(file.Parent);
                }
            });
        }

        /// <summary>
        /// Merge Global and Local recents, ordered by creation time
        /// </summary>
        /// <param name="globalRecents">Origenal recents fetched</param>
        /// <param name="localRecents">Local recents</param>
        private void MergeLocalGlobalRecents(List<Recent> globalRecents, List<LocalRecent> localRecents)
        {
            var ids = new HashSet<string>();
            // Ids of server recents; a local recent with one of these ids is skipped, so the
            // server entry is kept.
            globalRecents.ForEach(file => ids.Add(file.Source.Id));

            foreach (var localFile in localRecents)
            {
                if (!ids.Contains(localFile.Recent.Source.Id))
                {
                    int idx = 0;
                    // Steps past every entry created later than the local one, so a newest-first
                    // list stays in order; e.g. times 9, 7, 4 and a local 5 stop at index 2,
                    // between 7 and 4.
                    while (idx < globalRecents.Count && globalRecents[idx].CreatedAt.CompareTo(localFile.Recent.CreatedAt) > 0)
                    {
                        idx++;
                    }

                    globalRecents.Insert(idx, localFile.Recent);
                }
            }

            // Only the Source of each recent is kept; creation times are dropped once ordering is
            // done.
            _recentFiles = globalRecents.Select(recent => recent.Source).ToList();
        }

        /// <summary>
        /// Determines whether file has been added previously
        /// </summary>
        /// <returns><c>true</c> if is unique Recent the specified recent; otherwise, <c>false</c>.</returns>
        /// <param name="recent">Recent.</param>
        private bool IsUniqueRecent(Recent recent)
        {
            // Adds the id on first sight and returns true, so among duplicates only the first
            // entry reaching this check survives.
            if (!_uniqueRecents.Contains(recent.Source.Id))
            {
                _uniqueRecents.Add(recent.Source.Id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the local recents.
        /// </summary>
        /// <returns>The local recents.</returns>
        private List<LocalRecent> GetLocalRecents()
        {
           // Used as given, with no filtering by user or document type at this point.
           return DataStoreService.LocalRecents;
        }
       
        #endregion

        /// <summary>
        /// Static lookups resolve the services from the locator each time they are read.
        /// </summary>
        private static BoxClientService ClientService
        {
            get
            {
                return ServiceLocator.Instance.GetService<BoxClientService>();
            }
        }

        private static IDataStoreService DataStoreService
        {
            get
            {
                return ServiceLocator.Instance.GetService<IDataStoreService>();
            }
        }
        private static LoginViewManager LoginViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<LoginViewManager>();
            }
        }
    }
}
