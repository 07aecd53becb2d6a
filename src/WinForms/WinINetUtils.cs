namespace Box.Backstage.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using Box.GlobalLibrary;

    /// <summary>
    /// Helpers for the WinINet session the sign-in browser uses.
    /// </summary>
    public static class WinINetUtils
    {
        #region Constants

        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        #endregion

        #region Methods

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Ends the browser session, so session cookies of an earlier sign-in are dropped.
        /// </summary>
        public static void EndBrowserSession()
        {
            if (!InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0))
            {
                Logging.LogError("EndBrowserSession failed, error {0}", Marshal.GetLastWin32Error());
            }
        }

        #endregion
    }
}
