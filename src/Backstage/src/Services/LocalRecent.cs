namespace Box.Backstage.Services
{
    using Box.FileSharing;

    /// <summary>
    /// A Box file opened or saved on this computer, with where it is kept locally
    /// </summary>
    public class LocalRecent
    {
        /// <summary>
        /// Gets or sets the full path of the local copy.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Gets or sets the recent item.
        /// </summary>
        public Recent Recent { get; set; }
    }
}
