namespace Box.Backstage.Net
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native methods used to find the proxy for a request.
    /// </summary>
    internal static class UnsafeNclNativeMethods
    {
        /// <summary>
        /// The WinHTTP declarations.
        /// </summary>
        internal static class WinHttp
        {
            #region Enums

            /// <summary>
            /// The access type of a WinHTTP session.
            /// </summary>
            internal enum AccessType
            {
                /// <summary>
                /// Use the WinHTTP proxy configuration.
                /// </summary>
                DefaultProxy = 0
            }

            /// <summary>
            /// The auto proxy flags.
            /// </summary>
            [Flags]
            internal enum AutoProxyFlags
            {
                /// <summary>
                /// Detect the proxy configuration automatically.
                /// </summary>
                AutoDetect = 0x00000001,

                /// <summary>
                /// Use the proxy auto-config URL.
                /// </summary>
                AutoProxyConfigUrl = 0x00000002
            }

            /// <summary>
            /// The auto detect types.
            /// </summary>
            [Flags]
            internal enum AutoDetectType
            {
                /// <summary>
                /// Detect through DHCP.
                /// </summary>
                Dhcp = 0x00000001,

                /// <summary>
                /// Detect through DNS.
                /// </summary>
                DnsA = 0x00000002
            }

            #endregion

            #region Structs

            /// <summary>
            /// The Internet Explorer proxy configuration of the current user; the strings are freed by the caller.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
            {
                public bool AutoDetect;
                public IntPtr AutoConfigUrl;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            /// <summary>
            /// The options of an auto proxy look-up.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_AUTOPROXY_OPTIONS
            {
                public AutoProxyFlags Flags;
                public AutoDetectType AutoDetectFlags;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string AutoConfigUrl;
                public IntPtr Reserved1;
                public int Reserved2;
                public bool AutoLogonIfChallenged;
            }

            /// <summary>
            /// The proxy found for a URL; the strings are freed by the caller.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_PROXY_INFO
            {
                public AccessType AccessType;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            #endregion

            #region Methods

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
            internal static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
            internal static extern SafeInternetHandle WinHttpOpen(string userAgent, AccessType accessType, string proxyName, string proxyBypass, int flags);

            [DllImport("winhttp.dll", ExactSpelling = true, SetLastError = true)]
            internal static extern bool WinHttpCloseHandle(IntPtr handle);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
            internal static extern bool WinHttpGetProxyForUrl(
                SafeInternetHandle session, string url, ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out WINHTTP_PROXY_INFO proxyInfo);

            #endregion
        }
    }
}
