using System;
using System.Web;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Managers
{
    /// <summary>
    ///     A shared link access type paired with its display label
    /// </summary>
    public class AccessTypeWithLabel
    {
        public BoxSharedLinkAccessType AccessType;
        public string AccessLabel;
    }

    /// <summary>
    ///     Manager class for the Share view
    /// </summary>
    public class ShareViewManagerBase
    {
        #region Public Properties

        public DateTime NewExpiryDate { get; set; }

        #endregion
    }
}
