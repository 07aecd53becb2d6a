namespace Box.Backstage.Managers
{
    using Box.FileSharing;

    /// <summary>
    /// A file to be uploaded, to a folder or as a new version of a file
    /// </summary>
    public class UploadRequest
    {
        /// <summary>
        /// The name of the file on Box
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The local path of the file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The file to upload a new version of, or null
        /// </summary>
        public BoxFile DestinationFile { get; set; }

        /// <summary>
        /// The folder to upload into
        /// </summary>
        public BoxFolder DestinationFolder { get; set; }
    }
}
