namespace Box.Backstage.Services
{
    using System;
    using Box.FileSharing;

    /// <summary>
    /// Event Args used when switching a file is required.
    /// </summary>
    public class FileEventArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets or sets the file.
        /// </summary>
        /// <value>
        /// The file.
        /// </value>
        public BoxFile File { get; set; }

        #endregion
    }
}
