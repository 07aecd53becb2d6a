namespace Box.Backstage.Models
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Box.FileSharing;

    [XmlRoot("UserSettings", Namespace = "", IsNullable = false)]
    public class UserSettings
    {
        #region Properties

        /// <summary>
        /// the login
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        ///     Flag to determine if we should show the send options form.
        /// </summary>
        public bool AskBeforeSend { get; set; }

        /// <summary>
        ///     Flag to determine if we should check updates or not when the user logs in.
        /// </summary>
        public bool CheckUpdates { get; set; }

        /// <summary>
        ///     Custom folder location.
        /// </summary>
        public string CustomFolderLocation { get; set; }

        /// <summary>
        ///     Flag to determine if we are disabling updates or not.
        /// </summary>
        public bool DisableUpdatesLink { get; set; }

        /// <summary>
        ///     Flag to determine if detailed logging is enabled.
        /// </summary>
        public bool EnableDetailedLogging { get; set; }

        /// <summary>
        ///     Flag to determine if we are sending which files the user doesn't want to upload to
        ///     Box and keep them attached to the mail.
        /// </summary>
        public bool ExcludeFileTypes { get; set; }

        /// <summary>
        ///     List of file extensions to exclude from uploading to Box.
        /// </summary>
        public string FileTypesToExclude { get; set; }

        /// <summary>
        ///     The folder settings
        /// </summary>
        public FolderSettings FolderSettings { get; set; }

        /// <summary>
        /// The default folder set
        /// </summary>
        public bool DefaultFolderSet { get; set; }

        /// <summary>
        ///     Min file size.
        /// </summary>
        public string MinFileSize { get; set; }

        /// <summary>
        ///     Flag specifying whether we are uploading attachments to Box or not.
        /// </summary>
        public bool SendFilesUsingBox { get; set; }

        /// <summary>
        ///     Flag to determine if we are sending which files over a specified size to Box, keeping rest as
        ///     attachments on the mail.
        /// </summary>
        public bool SendOnlyFilesAbove { get; set; }

        /// <summary>
        ///     UseBox setting for when a new file is attached.
        /// </summary>
        public UseBoxWhenAttachingFileEnum UseBoxWhenAttachingFile { get; set; }

        /// <summary>
        ///     The user.
        /// </summary>
        public BoxUser User { get; set; }

        #endregion
    }
}
