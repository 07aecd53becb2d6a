namespace Box.Backstage.Models
{
    /// <summary>
    /// Describes how to handle attachment folder setting for the document
    /// </summary>
    public enum FolderSettings
    {
        /// <summary>
        /// Default preferred folders are used
        /// </summary>
        DefaultSpecified = 0,

        /// <summary>
        /// User specifies folders per document
        /// </summary>
        CustomEachTime = 1
    }
}
