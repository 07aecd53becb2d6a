namespace Box.Backstage.Forms
{
    using System;
    using System.Collections.Specialized;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Web;
    using System.Windows.Forms;
    using Box.Backstage.Managers;
    using Box.Backstage.Services;
    using Box.FileSharing.Providers.V2;
    using Box.Backstage.Utils;
    using Box.GlobalLibrary;

    /// <summary>
    /// Authentication form for V2 API.
    /// </summary>
    public partial class V2AuthenticationForm : Form
    {
        #region Constants

        // Apply Box for Office user agent to IE browser
        private const int URLMON_OPTION_USERAGENT = 0x10000001;
        private const int URLMON_OPTION_USERAGENT_REFRESH = 0x10000002;

        #endregion

        #region Fields and Properties

        /// <summary>
        /// Creates a random custom string for authentication CSRF verification.
        /// </summary>
        private readonly string _stateString;

        /// <summary>
        /// The log in view manager.
        /// </summary>
        private readonly LoginViewManager _loginManager;
        #endregion

        #region Construction

        /// <summary>
        ///     Initializes a new instance of the AuthenticationForm class.
        /// </summary>
        public V2AuthenticationForm()
        {
            this.InitializeComponent();
            WinINetUtils.EndBrowserSession();
            _loginManager = ServiceLocator.Instance.GetService<LoginViewManager>();
            _stateString = GetRandomString();
        }

        #endregion

        #region Methods

        [DllImport("urlmon.dll", EntryPoint = "UrlMkSetSessionOption", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        /// <summary>
        ///     Figures out if the login succeeded or failed.
        /// </summary>
        /// <param name="sender">Who fired the event.</param>
        /// <param name="e">Event data.</param>
        private void authorizationPage_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            Logging.LogDebug("authorizationPage_Navigated Enter");

            if (!Constants.RedirectUrlString.Equals(e.Url.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                Logging.LogDebug("authorizationPage_Navigated Exit");
                return;
            }

            Logging.LogInfo("authorizationPage_Navigated Found redirect string");
            this.authorizationPage.Stop();

            if (this.StateParameterIsCorrect(e.Url))
            {
                Logging.LogDebug("authorizationPage_Navigated Found state parameter");
                string code = this.GetUrlQueryString(e.Url, "code");

                if (!string.IsNullOrEmpty(code))
                {
                    Logging.LogDebug("authorizationPage_Navigated Authenticate With Code");
                    _loginManager.AuthenticateWithCode(code);
                }
                else
                {
                    Logging.LogError("authorizationPage_Navigated Auth Code is null or empty");
                    BoxMessageBox box = new BoxMessageBox(MessageBoxButtons.OK); 

                    box.ShowDialogWithInvoke("ErrorGenericLogin");
                }
            }
            else
            {
                // Error - URL does not contain CSRF check string.
                Logging.LogError("authorizationPage_Navigated cannot find state parameter");
                BoxMessageBox box = new BoxMessageBox(MessageBoxButtons.OK);

                box.ShowDialogWithInvoke("ErrorGenericLogin");
            }

            Logging.LogDebug("authorizationPage_Navigated Closing form");
            this.Close();

            Logging.LogDebug("authorizationPage_Navigated Exit");
        }

        /// <summary>
        /// Validates that the url contains the expected value for the state parameter
        /// </summary>
        /// <param name="url">URL with parameters</param>
        /// <returns>True if the state parameter is correct, else false</returns>
        private bool StateParameterIsCorrect(Uri url)
        {
            var state = GetUrlQueryString(url, "state");

            return !string.IsNullOrEmpty(state) && state.Equals(_stateString, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        ///     The authentication control loaded.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event parameters.</param>
        private void V2AuthenticationForm_Load(object sender, EventArgs e)
        {
            var client = ServiceLocator.Instance.GetService<Box.FileSharing.IFileSharingProvider>() as BoxV2;
            var userAgent = client.ClientInfo.UserAgent;

            ChangeUserAgent(userAgent);

            Uri destination = new Uri(
                string.Format(Constants.AuthorizationUrlString, HttpUtility.UrlEncode(Constants.ClientId), _stateString));

            this.authorizationPage.Navigate(destination);
        }


        private void ChangeUserAgent(string userAgent)
        {
            if (userAgent != null)
            {
                // inform urlmon useragent has been refreshed
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH, null, 0, 0);

                // apply BFO user agent to all IE instances
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, userAgent, userAgent.Length, 0);
            }
        }

        /// <summary>
        ///     Handles the close event of the form.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event parameters.</param>
        private void V2AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.authorizationPage.Stop();
        }

        /// <summary>
        ///     Handles the closed event of the form.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event parameters.</param>
        private void V2AuthenticationForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.authorizationPage.Dispose();
        }

        /// <summary>
        /// Go back one page in the browser.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Any additional parameters.</param>
        private void ctlBackMenuItem_Click(object sender, EventArgs e)
        {
            this.authorizationPage.GoBack();
        }

        /// <summary>
        /// Generates a unique string for security check CSRF verification
        /// </summary>
        /// <returns>Random string</returns>
        private string GetRandomString()
        {
            byte[] randomBytes = Guid.NewGuid().ToByteArray();

            using (SHA1Managed sha1 = new SHA1Managed())
            {
                byte[] shaBytes = sha1.ComputeHash(randomBytes);
                string sha = BitConverter.ToString(shaBytes).Replace("-", string.Empty);

                return sha;
            }
        }

        /// <summary>
        ///     Sets the appropriate  WebBrowserShortcutsEnabled  property  depending on
        ///     what key event is fired.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event parameters.</param>
        private void authorizationPage_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            switch (e.KeyData)
            {
                case Keys.Control | Keys.C:
                case Keys.Control | Keys.X:
                case Keys.Control | Keys.V:
                case Keys.Alt | Keys.F4:
                case Keys.Delete:
                    {
                        ((WebBrowser)sender).WebBrowserShortcutsEnabled = true;
                        return;
                    }
                default:
                    {
                        ((WebBrowser)sender).WebBrowserShortcutsEnabled = false;
                        return;
                    }
            }
        }

        /// <summary>
        /// Extract query string value from url
        /// </summary>
        /// <param name="callbackUrl">URL containing query string</param>
        /// <param name="key">Query string key to return</param>
        /// <returns>Query string value, empty string if query string key not found or URL contains error</returns>
        private string GetUrlQueryString(Uri callbackUrl, string key)
        {
            NameValueCollection values = HttpUtility.ParseQueryString(callbackUrl.Query);
            string error = values["error"];

            if (error != null)
            {
                return string.Empty;
            }

            return values[key];
        }

        #endregion

    }
}
