/*
 * Keeps the add-in's sign-in state in step with the session held by the data store service, and
 * tells listeners through UserLoggedIn and UserLoggedOut. When the session changes elsewhere, the
 * manager asks the authentication service whether a user is still signed in. If not, it clears the
 * cached user; if so, it fetches the user again before the login event goes out. Services are
 * looked up from the service locator on every access rather than held in fields. A 401 while
 * fetching the user, or any Box failure while exchanging an auth code, ends in Logout, which
 * clears stored data and the token whatever the server replies.
 */
using System;
using Box.FileSharing;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.GlobalLibrary;
using Box.Backstage.Forms;
using System.Net;

namespace Box.Backstage.Managers
{
    /// <summary>
    ///     Manager class for everything on login
    /// </summary>
    public class LoginViewManager
    {
        #region Events

        public event EventHandler UserLoggedIn;
        public event EventHandler UserLoggedOut;

        #endregion

        #region Constructors

        public LoginViewManager()
        {
            // Handle user data change (eg. somewhere else on the app we log out / log in)
            DataStoreService.SessionChanged += DataStoreService_UserDataChanged;
        }

        #endregion

        #region Event Handlers

        private void DataStoreService_UserDataChanged(object sender, EventArgs e)
        {
            // Only one of the two events is chosen and fired, after the cached user has been
            // updated, so listeners see the new state.
            EventHandler toFire;

            if (!UserIsAuthenticated())
            {
                // Logout event
                Logging.LogInfo("User signed-out in a different app");
                AuthenticationService.AuthenticatedUser = null;

                toFire = UserLoggedOut;
            }
            else
            {
                // Login event
                Logging.LogInfo("User signed-in in a different app");

                // Runs synchronously; if the fetch gets a 401 it calls Logout, which fires
                // UserLoggedOut before the UserLoggedIn chosen below is fired.
                FetchUser();
                toFire = UserLoggedIn;
            }

            CommonFunctions.FireEvent(this, toFire);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Retrieves info on the authenticated user.
        /// </summary>
        public void FetchUser()
        {
            try
            {
                var response = ClientService.GetUser();
                // A response without a user object leaves the previously cached user in place.
                if (response.ResponseObject != null)
                {
                    AuthenticationService.AuthenticatedUser = response.ResponseObject;
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                // Only an unauthorized status forces a logout; other Box errors and any other
                // exception are just logged, and the session stays.
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    Logout();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        public bool UserIsAuthenticated()
        {
            return AuthenticationService.IsAuthenticated();
        }

        public BoxUser AuthenticatedUser()
        {
            return AuthenticationService.AuthenticatedUser;
        }

        public bool IsEnterpriseUser()
        {
            var authenticatedUser = AuthenticatedUser();
            // False both when nobody is signed in and when the user has no enterprise.
            return (authenticatedUser != null) && (authenticatedUser.Enterprise != null);
        }

        /// <summary>
        /// Shows the login dialog.
        /// </summary>
        public void Login()
        {
            Logging.LogDebug("Show login dialog");

            using (var loginForm = new V2AuthenticationForm())
            {
                // Blocks until the dialog closes; this method itself fires no event.
                loginForm.ShowDialog();
            }
        }

        /// <summary>
        /// Logs the user out.
        /// </summary>
        public void Logout()
        {
            Logging.LogDebug("Log out user");

            try
            {
                // The server call is skipped when no user is signed in, but the finally block
                // still clears local data and fires UserLoggedOut.
                if (AuthenticationService.IsAuthenticated())
                {
                    ClientService.Logout();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            finally
            {
                DataStoreService.UnloadDataAndRemoveToken();
                CommonFunctions.FireEvent(this, UserLoggedOut);
            }
        }
        
        public void AuthenticateWithCode(string authCode)
        {
            Logging.LogDebug("AuthenticateWithCode Enter");
            // An empty code gets the same ArgumentNullException as null, before any service call
            // is made.
            if (string.IsNullOrEmpty(authCode))
            {
                throw new ArgumentNullException(
                    "authCode",
                    "authcode should be non-null and non-empty");
            }

            try
            {
                Logging.LogInfo("AuthenticateWithCode authenticate");
                AuthenticationService.Authenticate(authCode);
               
                Logging.LogInfo("AuthenticateWithCode fire loggedin event");
                // Fired only when Authenticate returns without throwing; a Box failure logs out
                // instead, and other exceptions are logged with no event.
                CommonFunctions.FireEvent(this, UserLoggedIn);
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                Logging.LogError("AuthenticateWithCode failed. Logout.");
                Logout();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            Logging.LogDebug("AuthenticateWithCode Exit");
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Looked up in the service locator on every access instead of being cached.
        /// </summary>
        private BoxClientService ClientService
        {
            get
            {
                return ServiceLocator.Instance.GetService<BoxClientService>();
            }
        }

        private IDataStoreService DataStoreService
        {
            get
            {
                return ServiceLocator.Instance.GetService<IDataStoreService> ();
            }
        }

        private IAuthenticationService AuthenticationService
        {
            get
            {
                return ServiceLocator.Instance.GetService<IAuthenticationService> ();
            }
        }

        #endregion
    }
}
