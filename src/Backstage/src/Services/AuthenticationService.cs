using Box.Backstage.Utils;
using System;
using System.Net;
using System.Windows.Forms;

namespace Box.Backstage.Services
{
    using Box.FileSharing;
    using Box.FileSharing.Providers.EventStream;
    using Box.FileSharing.Providers.V2;
    using Box.GlobalLibrary;

    /// <summary>
    /// The authentication service.
    /// </summary>
    internal class AuthenticationService : IAuthenticationService
    {
        #region Properties

        /// <summary>
        ///     Service client retrieved from service locator
        /// </summary>
        private static BoxClientService ClientService
        {
            get { return ServiceLocator.Instance.GetService<BoxClientService>(); }
        }

        /// <summary>
        ///     Service client retrieved from service locator
        /// </summary>
        private static BoxV2 Client
        {
            get
            {
                return (BoxV2)ServiceLocator.Instance.GetService<IFileSharingProvider>();
            }
        }

        /// <summary>
        ///     Data store retrieved from service locator
        /// </summary>
        private static IDataStoreService DataStoreService
        {
            get { return ServiceLocator.Instance.GetService<IDataStoreService>(); }
        }

        /// <summary>
        /// Contains authenticated user or null if not authenticated.
        /// </summary>
        public BoxUser AuthenticatedUser { get; set; }

        #endregion
        #region Methods

        /// <summary>
        /// Authenticates against V2 API using authorization code.
        /// </summary>
        /// <param name="authorizationCode">User authorization code.</param>
        /// <exception cref="BoxException">
        /// Thrown if the authorization code is not valid.
        /// </exception>
        public void Authenticate(string authorizationCode)
        {
            Logging.LogDebug("Authenticate Enter");

            var oauthSessionResponse = Client.AuthorizeClient(authorizationCode);

            if (oauthSessionResponse.StatusCode == HttpStatusCode.OK
                && !string.IsNullOrEmpty(oauthSessionResponse.ResponseObject.AccessToken)
                && !string.IsNullOrEmpty(oauthSessionResponse.ResponseObject.RefreshToken))
            {
                Logging.LogInfo("Authenticate got access token");
                try
                {
                    var userResponse = Client.GetUser();

                    AuthenticatedUser = userResponse.ResponseObject;
                    DataStoreService.LoadDataForUser(userResponse.ResponseObject, oauthSessionResponse.ResponseObject);
                }
                catch (BoxException bx)
                {
                    Logging.LogException(bx, Logging.GetModuleAndMethodName());
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    throw;
                }
            }
            else
            {
                Logging.LogError("Authenticate Could not exchange auth code for token pair.");
                BoxException ex = new BoxException()
                                  {
                                      StatusCode = HttpStatusCode.Unauthorized
                                  };

                throw ex;
            }

            Logging.LogDebug("Authenticate Exit");
        }

        /// <summary>
        /// Clears user data and any stored settings (or in memory data) about the authenticated user.
        /// </summary>
        public void Logout()
        {
            this.AuthenticatedUser = null;
            ClientService.Logout();
            DataStoreService.UnloadDataAndRemoveToken();
        }

        /// <summary>
        /// Checks if there is a valid auth or refresh token available
        /// </summary>
        /// <returns>Returns <c>true</c> if the user is logged into the application, else false.</returns>
        public bool IsAuthenticated()
        {
            return !(DataStoreService.AuthSession == null);
        }

        #endregion
    }
}
