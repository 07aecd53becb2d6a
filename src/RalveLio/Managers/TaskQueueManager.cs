using System;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// Download request object that helps handle a download queue
    /// </summary>
    public class DownloadRequestQueueItem
    {
        /// <summary>
        /// The file or folder item to be downloaded
        /// </summary>
        public BoxResource Resource { get; set; }

        /// <summary>
        /// The location where the downloaded files or folders will be placed
        /// </summary>
        public string DownloadPath { get; set; }

        /// <summary>
        /// The path to open after downloads is complete.
        /// </summary>
        public string MergePath { get; set; }


        /// <summary>
        /// Initializes a new instance of the DownloadRequestQueueItem class
        /// </summary>
        /// <param name="resource">The file or folder item to be downloaded</param>
        /// <param name="downloadPath">The location where the downloaded files or folders will be placed</param>
        /// <param name="mergePath">The path to open after downloads is complete</param>
        public DownloadRequestQueueItem(BoxResource resource, string downloadPath, string mergePath)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            if (downloadPath == null)
            {
                throw new ArgumentNullException("downloadPath");
            }

            this.Resource = resource;
            this.DownloadPath = downloadPath;
            this.MergePath = mergePath;
        }
    }

    /// <summary>
    /// Upload request object that helps handle an upload queue
    /// </summary>
    public class UploadRequestQueueItem
    {
        /// <summary>
        /// The file item to be uploaded
        /// </summary>
        public UploadRequest UploadRequest { get; set; }

        /// <summary>
        /// Determine if this upload was triggered by a share request.
        /// </summary>
        public bool IsShareRequest { get; set; }

        /// <summary>
        /// Determine if this upload was triggered by a view on box request.
        /// </summary>
        public bool IsViewOnBoxRequest { get; set; }

        /// <summary>
        /// Initializes a new instance of the UploadRequestQueueItem class
        /// </summary>
        /// <param name="uploadRequest">The file item to be uploaded</param>
        /// <param name="isShareRequest">Determine if this upload was triggered by a share request</param>
        /// <param name="isViewOnBoxRequest">Determine if this upload was triggered by a view on box request.</param>
        public UploadRequestQueueItem(UploadRequest uploadRequest, bool isShareRequest, bool isViewOnBoxRequest)
        {
            if (uploadRequest == null)
            {
                throw new ArgumentNullException("uploadRequest");
            }

            this.UploadRequest = uploadRequest;
            this.IsShareRequest = isShareRequest;
            this.IsViewOnBoxRequest = isViewOnBoxRequest;
        }
    }
}
