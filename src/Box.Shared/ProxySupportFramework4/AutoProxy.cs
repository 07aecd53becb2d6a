namespace Box.Backstage.Net
{
    using System;
    using System.Net;

    /// <summary>
    /// The auto proxy.
    /// </summary>
    internal sealed class AutoProxy : IWebProxy
    {
        /// <summary>
        /// The m_credentials.
        /// </summary>
        [NonSerialized]
        private ICredentials m_credentials;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoProxy"/> class.
        /// </summary>
        public AutoProxy()
        {
            this.m_credentials = CredentialCache.DefaultNetworkCredentials;
            this.ProxyConfig = WinHttpUtils.GetCurrentUserIEProxyConfig();
        }

        /// <summary>
        /// Gets or sets the credentials.
        /// </summary>
        public ICredentials Credentials
        {
            get
            {
                return this.m_credentials;
            }

            set
            {
                this.m_credentials = value;
            }
        }

        /// <summary>
        /// Gets or sets the proxy config.
        /// </summary>
        private IEProxyConfig ProxyConfig { get; set; }

        /// <summary>
        /// The get proxy.
        /// </summary>
        /// <param name="destination">
        /// The destination.
        /// </param>
        /// <returns>
        /// The System.Uri.
        /// </returns>
        public Uri GetProxy(Uri destination)
        {
            return this.GetWebProxy(destination).GetProxy(destination);
        }

        /// <summary>
        /// The is bypassed.
        /// </summary>
        /// <param name="host">
        /// The host.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool IsBypassed(Uri host)
        {
            return this.GetWebProxy(host).IsBypassed(host);
        }

        /// <summary>
        /// Gets the first proxy from the proxy list string.
        /// </summary>
        /// <param name="proxyListString">The proxy list string.</param>
        /// <returns>The first proxy.</returns>
        private static string GetFirstProxy(string proxyListString)
        {
            string firstProxy = proxyListString;
            string[] proxies = proxyListString.Split(
                new char[] { ';', ' ' }, StringSplitOptions.None);

            if (proxies.Length > 0)
            {
                firstProxy = proxies[0];
            }

            return firstProxy;
        }

        /// <summary>
        /// Tries to get an WebProxy for a specified destination
        /// </summary>
        /// <param name="destination">The destination URL for the HTTP request</param>
        /// <returns>An IWebProxy object for the destination or an EmptyWebProxy object</returns>
        private IWebProxy GetWebProxy(Uri destination)
        {
            if (this.ProxyConfig != null && !string.IsNullOrEmpty(this.ProxyConfig.AutoConfigUrl))
            {
                var webProxy = this.GetWebProxyAuto(destination);
                if (webProxy != null)
                {
                    return webProxy;
                }
            }

            return WebRequest.GetSystemWebProxy() ?? new EmptyWebProxy();
        }

        /// <summary>
        /// Tries to get an auto WebProxy for a specified destination
        /// </summary>
        /// <param name="destination">The destination URL for the HTTP request</param>
        /// <returns>An IWebProxy object for the destination or null</returns>
        private IWebProxy GetWebProxyAuto(Uri destination)
        {
            WebProxy webProxy = null;
            string proxyListString = null;
            
            SafeInternetHandle proxySession = null;

            try
            {
                proxySession = UnsafeNclNativeMethods.WinHttp.WinHttpOpen(
                    null, UnsafeNclNativeMethods.WinHttp.AccessType.DefaultProxy, null, null, 0);

                if (proxySession != null && !proxySession.IsInvalid)
                {
                    WinHttpUtils.GetProxies(
                        proxySession, destination.ToString(), this.ProxyConfig.AutoDetect,
                        this.ProxyConfig.AutoConfigUrl, out proxyListString);
                }
            }
            finally
            {
                if (proxySession != null && !proxySession.IsInvalid)
                {
                    proxySession.Close();
                }
            }

            if (!string.IsNullOrEmpty(proxyListString))
            {
                webProxy = new WebProxy(GetFirstProxy(proxyListString));
            }

            return webProxy;
        }
    }
}
