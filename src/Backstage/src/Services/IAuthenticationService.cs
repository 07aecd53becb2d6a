namespace Box.Backstage.Services
{
    using Box.FileSharing;

    /// <summary>
    /// Signs the user in and out of Box
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// Contains authenticated user or null if not authenticated.
        /// </summary>
        BoxUser AuthenticatedUser { get; set; }

        /// <summary>
        /// Authenticates using the authorization code.
        /// </summary>
        void Authenticate(string authorizationCode);

        /// <summary>
        /// Clears the signed-in user's data.
        /// </summary>
        void Logout();

        /// <summary>
        /// Checks if there is a session available
        /// </summary>
        bool IsAuthenticated();
    }
}
