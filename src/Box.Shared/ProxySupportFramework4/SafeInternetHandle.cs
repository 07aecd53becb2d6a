namespace Box.Backstage.Net
{
    using System.Runtime.ConstrainedExecution;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// The safe internet handle.
    /// </summary>
    internal sealed class SafeInternetHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SafeInternetHandle"/> class.
        /// </summary>
        public SafeInternetHandle() : base(true)
        {
        }

        /// <summary>
        /// The release handle.
        /// </summary>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return UnsafeNclNativeMethods.WinHttp.WinHttpCloseHandle(this.handle);
        }
    }
}
