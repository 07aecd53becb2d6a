namespace Box.Backstage.Models
{
    /// <summary>
    /// Describes when to handle attachment
    /// </summary>
    public enum UseBoxWhenAttachingFileEnum
    {
        /// <summary>
        /// Prompt user if attaching a file
        /// </summary>
        AskEachTime = 0,

        /// <summary>
        /// Always used Box for attachments
        /// </summary>
        Always = 1,

        /// <summary>
        /// Never use box for attachments
        /// </summary>
        Never = 2
    }
}
