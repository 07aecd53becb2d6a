/*
 * Declares the store for the signed-in user's data. The user id, settings, OAuth session and local
 * recents can only be read through these properties. The methods that load, replace, save or
 * unload that data are given the user or the user id explicitly.
 */
namespace Box.Backstage.Services
{
    using System;
    using System.Collections.Generic;
    using Box.Backstage.Models;
    using Box.FileSharing;
    using Box.FileSharing.Providers.V2;

    /// <summary>
    /// Stores the signed-in user's session, settings and local recents
    /// </summary>
    public interface IDataStoreService
    {
        #region Properties

        string CurrentUserId { get; }

        UserSettings Settings { get; }

        OAuthSession AuthSession { get; }

        List<LocalRecent> LocalRecents { get; }

        #endregion

        #region Events

        event EventHandler SessionChanged;

        event EventHandler LocalRecentReadComplete;

        #endregion

        #region Methods

        string FilesDownloadPath();

        string TempFolderPath();

        void LoadDataForUser(BoxUser user, OAuthSession session);

        void ReplaceAndSaveAuthSession(OAuthSession session, string userId);

        void UnloadDataAndRemoveToken();

        void SaveCurrentSettings(string userId);

        void AddAndSaveRecent(LocalRecent recent, string userId);

        /// <summary>
        /// ThisAddIn's start-up passes no argument, so there deleteCompleteHistory is false.
        /// </summary>
        void DeleteStaleFiles(bool deleteCompleteHistory = false);

        #endregion
    }
}
