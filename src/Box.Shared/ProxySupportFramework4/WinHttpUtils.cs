namespace Box.Backstage.Net
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The win http util.
    /// </summary>
    internal static class WinHttpUtils
    {
        // Based on the remarks from WinHttpGetIEProxyConfigForCurrentUser http://msdn.microsoft.com/en-us/library/windows/desktop/aa383153(v=vs.85).aspx
        // WinHttpGetIEProxyConfigForCurrentUser obtains proxy information from the same systems as Microsoft Internet Explorer.
        /// <summary>
        /// The get current user ie proxy config.
        /// </summary>
        /// <returns>
        /// The IEProxyConfig.
        /// </returns>
        internal static IEProxyConfig GetCurrentUserIEProxyConfig()
        {
            var autoProxyConfig = new UnsafeNclNativeMethods.WinHttp.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                if (UnsafeNclNativeMethods.WinHttp.WinHttpGetIEProxyConfigForCurrentUser(ref autoProxyConfig))
                {
                    return new IEProxyConfig
                               {
                                   Proxy = Marshal.PtrToStringUni(autoProxyConfig.Proxy),
                                   ProxyBypass = Marshal.PtrToStringUni(autoProxyConfig.ProxyBypass),
                                   AutoConfigUrl = Marshal.PtrToStringUni(autoProxyConfig.AutoConfigUrl),
                                   AutoDetect = autoProxyConfig.AutoDetect
                               };
                }
            }
            finally
            {
                // If there was a valid value for the proxy it needs to be freed
                Marshal.FreeHGlobal(autoProxyConfig.Proxy);
                Marshal.FreeHGlobal(autoProxyConfig.ProxyBypass);
                Marshal.FreeHGlobal(autoProxyConfig.AutoConfigUrl);
            }

            return null;
        }

        /// <summary>
        /// The get proxies.
        /// </summary>
        /// <param name="session">
        /// The session.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <param name="autoDetect">
        /// The auto detect.
        /// </param>
        /// <param name="autoConfigUrl">
        /// The auto config url.
        /// </param>
        /// <param name="proxyListString">
        /// The proxy list string.
        /// </param>
        internal static void GetProxies(
            SafeInternetHandle session, string destination, bool autoDetect,
            string autoConfigUrl, out string proxyListString)
        {
            proxyListString = null;
            var autoProxyOptions = new UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS();

            autoProxyOptions.AutoLogonIfChallenged = true;

            if (autoDetect)
            {
                autoProxyOptions.Flags = autoProxyOptions.Flags
                                         | UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoDetect;
                autoProxyOptions.AutoDetectFlags = autoProxyOptions.AutoDetectFlags
                                                   | UnsafeNclNativeMethods.WinHttp.AutoDetectType.Dhcp
                                                   | UnsafeNclNativeMethods.WinHttp.AutoDetectType.DnsA;
            }

            if (!string.IsNullOrEmpty(autoConfigUrl))
            {
                autoProxyOptions.AutoConfigUrl = autoConfigUrl;
                autoProxyOptions.Flags = autoProxyOptions.Flags
                                         | UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoProxyConfigUrl;
            }

            WinHttpGetProxyForUrl(session, destination, ref autoProxyOptions, out proxyListString);
        }

        /// <summary>
        /// The win http get proxy for url.
        /// </summary>
        /// <param name="session">
        /// The session.
        /// </param>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <param name="autoProxyOptions">
        /// The auto proxy options.
        /// </param>
        /// <param name="proxyListString">
        /// The proxy list string.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private static bool WinHttpGetProxyForUrl(
            SafeInternetHandle session, string destination,
            ref UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out string proxyListString)
        {
            proxyListString = null;
            bool returnValue = false;

            UnsafeNclNativeMethods.WinHttp.WINHTTP_PROXY_INFO proxyInfo
                = new UnsafeNclNativeMethods.WinHttp.WINHTTP_PROXY_INFO();

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                returnValue = UnsafeNclNativeMethods.WinHttp.WinHttpGetProxyForUrl(
                    session, destination, ref autoProxyOptions, out proxyInfo);

                if (returnValue)
                {
                    proxyListString = Marshal.PtrToStringUni(proxyInfo.Proxy);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(proxyInfo.Proxy);
                Marshal.FreeHGlobal(proxyInfo.ProxyBypass);
            }

            return returnValue;
        }
    }
}
