namespace Box.Backstage.Net
{
    using System;
    using System.Net;

    /// <summary>
    /// The empty web proxy.
    /// </summary>
    internal sealed class EmptyWebProxy : IWebProxy
    {
        /// <summary>
        /// The m_credentials.
        /// </summary>
        [NonSerialized]
        private ICredentials m_credentials;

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
            return destination;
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
            return true;
        }
    }
}
