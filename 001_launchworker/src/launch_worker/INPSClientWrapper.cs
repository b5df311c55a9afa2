namespace launch_worker
{
    /// <summary>
    /// Interface for wrapping the NPS SDK. Meant to make testing easier.
    /// </summary>
    public interface INPSClientWrapper
    {
        /// <summary>
        /// Get a JWT token from the NPS server for the given one time use token.
        /// </summary>
        /// <param name="url">NPS Services URL.</param>
        /// <param name="token">The one time use token.</param>
        /// <param name="stoppingToken">Cancellation token.</param>
        /// <returns>Returns a authentication JWT token.</returns>
        Task<string> GetJwtAsync(List<string> url, Guid token, CancellationToken stoppingToken);

        /// <summary>
        /// Gets the password for the current activity session.
        /// Used with onetime tokens when password masking is on.
        /// </summary>
        /// <param name="url">NPS Service URL.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="sessionId">SessionID of current activity session.</param>
        /// <returns>Returns the shared password for this session.</returns>
        Task<string> GetSessionPasswordAsync(List<string> url, string jwt, Guid sessionId);

        /// <summary>
        /// Get the password for a credential.
        /// </summary>
        /// <param name="url">NPS Service URL.</param>
        /// <param name="jwt">JWT Token.</param>
        /// <param name="sessionId">SessionId of the current activity session.</param>
        /// <returns>Returns the password of the current session.</returns>
        Task<string> GetPasswordAsync(List<string> url, string jwt, Guid sessionId);

        /// <summary>
        /// Gets the password for a credential ID (not an active session).
        /// Used by CredentialSessions to get the password to launch
        /// a device.
        /// </summary>
        /// <param name="url">Url of the NPS Service.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="credentialId">Id of the credential to fetch password for.</param>
        /// <returns>Returns the password of the credential.</returns>
        Task<string> GetCredentialPasswordAsync(List<string> url, string jwt, Guid credentialId);

        /// <summary>
        /// Get the username from the current session id.
        /// </summary>
        /// <param name="url">NPS Service Url.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="sessionId">SessionID of the current activity session.</param>
        /// <returns>Returns the username of the current session.</returns>
        Task<string> GetUserFromSessionAsync(List<string> url, string jwt, Guid sessionId);

        /// <summary>
        /// Login to NPS with App User and Key/Cert and returns the JWT token.
        /// </summary>
        /// <param name="url">NPS URL.</param>
        /// <param name="appUser">The application user name.</param>
        /// <param name="appSecret">The application users secret key.</param>
        /// <param name="appCert">The application users encoded certificate.</param>
        /// <param name="appCertSecret">The password that encrypted the certificate. Leave Empty if the certificate is passwordless.</param>
        /// <returns>The JWT token.</returns>
        Task<string> LoginAsAppUserAsync(List<string> url, string appUser, string appSecret, string appCert, string appCertSecret);

        /// <summary>
        /// Get a specific activity session.
        /// </summary>
        /// <param name="url">The NPS Services URL.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="sessionId">Session ID to get the password for.</param>
        /// <returns>Returns the ActivitySession.</returns>
        Task<velrofen.client.ActivitySession> GetActivitySessionAsync(List<string> url, string jwt, Guid sessionId);

        /// <summary>
        /// Wait for activity session to become active.
        /// </summary>
        /// <param name="url">The NPS Service URL.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="sessionId">Session ID of the session to check.</param>
        /// <returns>Return the Activity Session with the status.</returns>
        Task<velrofen.client.ActivitySession> WaitForActivitySessionAsync(List<string> url, string jwt, Guid sessionId);

        /// <summary>
        /// Starts a credential session.
        /// </summary>
        /// <param name="url">NPS Service URL.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="domain">If this is a domain user put the Domain or OU of the computer.
        ///                     If its a local user, leave it empty.</param>
        /// <param name="username">The Windows username of the user.</param>
        /// <returns>The Activity Session.</returns>
        Task<velrofen.client.ActivitySession> StartCredentialSessionAsync(List<string> url, string jwt, string domain, string username);

        /// <summary>
        /// Stops an activity session.
        /// </summary>
        /// <param name="url">NPS Service URL.</param>
        /// <param name="jwt">JWT token.</param>
        /// <param name="credSessionId">Id of the session to stop.</param>
        Task StopActivitySessionAsync(List<string> url, string jwt, Guid credSessionId);
    }
}
