using System;
using Box.FileSharing;

namespace Box.Backstage.Managers
{
    /// <summary>
    ///     An object containing arguments for a file upload or download operation
    /// </summary>
    public class FileTransferArgs : EventArgs
    {
        public BoxFile File { get; set; }

        public bool IsDownload { get; set; }

        public bool IsShare { get; set; }
        
        public bool IsViewOnBox { get; set; }
    }
}
