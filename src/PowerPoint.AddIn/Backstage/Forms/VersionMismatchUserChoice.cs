namespace Box.Backstage.Forms
{
    /// <summary>
    /// User Choice for version mismatch while publishing
    /// </summary>
    public enum VersionMismatchUserChoices
    {
        /// <summary>
        /// To Merge the changes into powerpoint
        /// </summary>
        Merge = 0,

        /// <summary>
        /// To Overwrite the changes from powerpoint
        /// </summary>
        Overwrite = 1,
 
        /// <summary>
        /// To Cancel save on this powerpoint
        /// </summary>
        Cancel = 2
    }
}
