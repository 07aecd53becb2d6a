namespace Box.Backstage.Net
{
    /// <summary>
    /// The ie proxy config.
    /// </summary>
    internal sealed class IEProxyConfig
    {
        /// <summary>
        /// The auto detect.
        /// </summary>
        public bool AutoDetect;

        /// <summary>
        /// The auto config url.
        /// </summary>
        public string AutoConfigUrl;

        /// <summary>
        /// The proxy.
        /// </summary>
        public string Proxy;

        /// <summary>
        /// The proxy bypass.
        /// </summary>
        public string ProxyBypass;
    }
}
