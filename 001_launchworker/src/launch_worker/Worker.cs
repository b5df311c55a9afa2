/*
 * Launches a browser signed in to a given URL, choosing how to get the credentials from the url,
 * username and password values in the CommandLine configuration section. ExecuteAsync checks which
 * values are present. If the username and password both parse as Guids, it exchanges them as a
 * one-time token and an activity session id for real credentials. If only the url and username are
 * given, it logs in as the application user, starts a credential session and stores its id in
 * _credSessionId so StopAsync can end it. The chosen values then go to ChromeLauncher. When that
 * run returns or fails, the worker stops the host. Server address lists come from GetNPSUrl and
 * GetNPSAppUrl, which reread configuration on every call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace launch_worker
{
    /// <summary>
    /// Worker service that runs the website.
    /// </summary>
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Used only to stop the whole host once the browser run ends, so the process exits instead
        /// of staying alive with no work.
        /// </summary>
        private readonly IHostApplicationLifetime _applicationLifetime;

        private readonly IConfiguration _config;

        private readonly ILogger<Worker> _logger;

        private readonly INPSClientWrapper _npsClientWrapper;

        /// <summary>
        /// Shared between ExecuteAsync and StopAsync. Only the credential-session path sets it, and
        /// it stays Guid.Empty otherwise, which tells StopAsync there is nothing to end.
        /// </summary>
        private Guid _credSessionId = Guid.Empty;

        /// <summary>
        /// Creates an instance of the Worker service.
        /// </summary>
        /// <param name="config">Application configuration.</param>
        /// <param name="applicationLifetime">Application lifetime hook.</param>
        /// <param name="npsClientWrapper">NPS SDK wrapper.</param>
        /// <param name="logger">Serilog logger.</param>
        public Worker(IConfiguration config,
                      IHostApplicationLifetime applicationLifetime,
                      INPSClientWrapper npsClientWrapper,
                      ILogger<Worker> logger)
        {
            _logger = logger;
            _config = config;
            _applicationLifetime = applicationLifetime;

            _npsClientWrapper = npsClientWrapper;
        }

        /// <summary>
        /// Writes the expected three-argument command form, and how the arguments pair up, to the
        /// information log.
        /// </summary>
        private async Task LogUsageAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("USAGE: launch_website url usernameOrToken passwordOrSessionId");
            _logger.LogInformation("WHERE:\n\turl is URL for website to connect to.");
            _logger.LogInformation("\tusernameOrToken is the username or onetimeuse token");
            _logger.LogInformation("\tpasswordOrSessionId is the password or activity session id");
            _logger.LogInformation("\nusername and password MUST Be used together, token and sessionId MUST be used together");
        }

        /// <summary>
        /// Gets the NPS service URL from the config files.
        /// </summary>
        /// <returns>A list of NPS URLs to be tried in order.</returns>
        private List<string> GetNPSUrl()
        {
            // NPSUrl may be configured as an array (NPSUrl:0, NPSUrl:1, …) or as a single string.
            // A non-empty array wins and keeps its configured order.
            var list = _config.GetSection("NPSUrl").Get<string[]>();
            List<string> liNPSUrl = new();
            if ((list != null) && list.Any())
            {
                liNPSUrl.AddRange(list);
                return liNPSUrl;
            }

            // The default applies when the key is absent. If the key is present but empty, the
            // code below still adds the localhost address, so the returned list is never empty.
            var npsUrl = _config.GetValue<string>("NPSUrl", "https://localhost:6500");
            if (!string.IsNullOrEmpty(npsUrl))
            {
                liNPSUrl.Add(npsUrl);
                return liNPSUrl;
            }

            // Most likely for development purobse so set it for localhost
            liNPSUrl.Add("https://localhost:6500");
            return liNPSUrl;
        }

        /// <summary>
        /// Gets the credentials using a onetime use JWT token.
        /// </summary>
        /// <param name="token">The onetimeuse JWT token.</param>
        /// <param name="sessionId">The sessionId of a current activity session.</param>
        /// <param name="stoppingToken">A cancellation token for cancelling the worker.</param>
        /// <returns>Returns credentials for the current activity session session.</returns>
        private async Task<Tuple<string, string>> GetPasswordWithToken(Guid token, Guid sessionId, CancellationToken stoppingToken)
        {
            // The one-time token is exchanged for a JWT first, because both later calls need it.
            // An empty JWT skips them and both values stay empty.
            var jwt = await _npsClientWrapper.GetJwtAsync(GetNPSUrl(), token, stoppingToken);
            string username = string.Empty;
            string password = string.Empty;
            // If we got a JWT then get the username and password for the current session.
            if (!string.IsNullOrEmpty(jwt))
            {
                // The password and the username are fetched separately with the same JWT and
                // session id. Either one can come back empty, and ExecuteAsync substitutes a
                // marker for each empty value.
                password = await _npsClientWrapper.GetPasswordAsync(
                    GetNPSUrl(),
                    jwt,
                    sessionId);

                username = await _npsClientWrapper.GetUserFromSessionAsync(
                    GetNPSUrl(),
                    jwt,
                    sessionId);
            }

            return new Tuple<string, string>(username, password);
        }

        private Tuple<string, string> SplitUsername(string username)
        {
            if (username.Contains("\\"))
            {
                var parts = username.Split("\\");
                return new Tuple<string, string>(parts[0], parts[1]);
            }

            return new Tuple<string, string>(string.Empty, username);
        }

        /// <summary>
        /// This creates a credentialsession to get the password of a windows user.
        /// Uses the App User and secret or cert to login, then returns the password.
        ///
        /// Does not make the user have an activity session, so they don't need access.
        /// </summary>
        /// <param name="username">The username to get credentials for.</param>
        /// <param name="stoppingToken">Cancellation token for telling the worker to stop.</param>
        /// <returns>The session id and password for the user.</returns>
        private async Task<Tuple<Guid, string>> GetPasswordWithAppUser(string username, CancellationToken stoppingToken)
        {
            // The app-user login goes to the NPSAppUrl list, falling back to NPSUrl, while the
            // session calls below always use the NPSUrl list.
            var appUrl = GetNPSAppUrl();
            var url = GetNPSUrl();

            // Any of these can be null if the key is missing. The null-forgiving operators below
            // only silence compiler warnings; a null still reaches the wrapper unchanged.
            var appUser     = _config["AppUser"];
            var appSecret   = _config["AppSecret"];
            var appCert     = _config["AppCert"];
            var certificatePassword = _config["AppCertSecret"];

            // Try to login as the appuser with App User Secret Key, fallback to App Cert
            var jwt = await _npsClientWrapper
                                .LoginAsAppUserAsync(
                                    appUrl,
                                    appUser!,
                                    appSecret!,
                                    appCert!,
                                    certificatePassword!);

            // An empty domain part, from a name without a backslash, is passed as the domain of a
            // local user.
            var (credDomain, credUser) = SplitUsername(username);

            // Starting the session and waiting for it are separate calls. The session is then
            // replaced with the state that WaitForActivitySessionAsync returns.
            var session = await _npsClientWrapper
                                .StartCredentialSessionAsync(
                                    url,
                                    jwt!,
                                    credDomain,
                                    credUser);

            session = await _npsClientWrapper
                                .WaitForActivitySessionAsync(
                                    url,
                                    jwt!,
                                    session!.Id);

            // A password is only requested once the session reports ACTIVE.
            if (session.Status == velrofen.client.SessionStatus.Active)
            {
                var password = await _npsClientWrapper
                                        .GetSessionPasswordAsync(
                                            url,
                                            jwt!,
                                            session.Id);

                return new Tuple<Guid, string>(session.Id, password!);

            }

            // A session that never became active still returns its id with an empty password, so
            // the id lands in _credSessionId and StopAsync can end it.
            return new Tuple<Guid, string>(session?.Id ?? Guid.Empty, string.Empty);
        }

        /// <summary>
        /// Get list of NPS Application Services from the configuration files.
        /// </summary>
        /// <returns>A list of NPS Application Service URLs.</returns>
        private List<string> GetNPSAppUrl()
        {
            // A configured NPSAppUrl gives a one-entry list; otherwise the full NPSUrl list is
            // used.
            var liNPSAppUrl = new List<string>();
            if (_config["NPSAppUrl"] != null)
            {
                liNPSAppUrl.Add(_config["NPSAppUrl"]!);
            }
            else
            {
                liNPSAppUrl = GetNPSUrl();
            }
            return liNPSAppUrl;
        }

        /// <summary>
        /// This is the main service execution.
        /// </summary>
        /// <param name="stoppingToken">Cancellation token for cancelling the service.</param>
        /// <returns>A task for running the service.</returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Moves the working directory to the executable's folder, so relative paths resolve
            // there no matter where the process was started. The process module is disposed at the
            // end of the method.
            using var processModule = System.Diagnostics.Process.GetCurrentProcess().MainModule;

            var directoryName = Path.GetDirectoryName(processModule?.FileName);
            if (directoryName != null)
            {
                Directory.SetCurrentDirectory(directoryName);
            }
            _logger.LogDebug("Starting worker: {CurrentDirectory}", Directory.GetCurrentDirectory());
            // This only logs the driver path setting, or the base directory when it is unset.
            _logger.LogDebug("ChromeDriverPath: {Path}", _config["ChromeDriverPath"] ?? AppContext.BaseDirectory);

            // If there are wrong arguments print the usage, otherwise launch the site.
            var url = _config["CommandLine:url"];
            // Each of these can be null when the argument was not supplied.
            var username = _config["CommandLine:username"];
            var password = _config["CommandLine:password"];

            try
            {
                // Is active session token and id
                Guid tokenId = Guid.Empty;
                Guid sessionId = Guid.Empty;

                // All three present: the token path runs only when both username and password
                // parse as Guids. For example, "alice" and "pw" fail the parse and pass straight
                // through to the launcher as the login.
                if (ValidArgs(url, username, password))
                {
                    // The current NPS connection works and passes in tokens.
                    if (Guid.TryParse(username, out tokenId) && Guid.TryParse(password, out sessionId))
                    {
                        // We have a JWT token and a session id, get the username and password for the current activity session session.
                        _logger.LogDebug("Getting password for current activitySession");
                        (username, password) = await GetPasswordWithToken(tokenId, sessionId, stoppingToken);
                        // The marker keeps the launcher from receiving an empty username after a
                        // failed token lookup.
                        if (string.IsNullOrEmpty(username))
                        {
                            // This prevents us from accidently logging into any of the machines.
                            username = "FAILED_TOKENID";
                        }
                        if (string.IsNullOrEmpty(password))
                        {
                            // This prevents us from accidently logging into any of the machines.
                            password = "FAILED_TOKENID";
                        }
                    }
                }
                else if (ValidArgs(url, username, "xxx"))
                {
                    // User wants to login to a directory using credential sessions.
                    if (_config.GetValue<bool>("CommandLine:NoPassword"))
                    {
                        // NPS is setup to only register username and fail looking up the password.
                        _logger.LogDebug("Just filling in '{Username}' not fetching password.", username);
                    }
                    else
                    {
                        // The session id is stored even when the returned password is empty, so
                        // StopAsync still ends the session.
                        _logger.LogDebug("Getting password for '{Username}' with Credential Session", username);
                        (_credSessionId, password) = await GetPasswordWithAppUser(username!, stoppingToken);
                        // NOTE: If the password ends up empty after the system logs in the session will hang
                        // since you can't login with an empty password.
                    }
                }
                else if (ValidArgs(url, "xxx", "xxx"))
                {
                    // For who knows what reason, Replay wants to start a new browser.
                    _logger.LogDebug("Just opening the browser for {Url}", url);
                }
                else
                {
                    // No url: print the usage and stop the host without starting a browser.
                    await LogUsageAsync(stoppingToken);
                    _applicationLifetime.StopApplication();
                    return;
                }

                // Every branch with a url reaches this launch, including the one with only a url.
                // The worker waits here until the browser run finishes.
                _logger.LogInformation("Logging in with {Username} to {Url}", username, url);
                await new ChromeLauncher(username!, password!, url!, _config, _logger).RunAsync(stoppingToken);
            }
            catch (OpenQA.Selenium.WebDriverException ex)
            {
                // WebDriver failures are caught separately but logged the same way as any other
                // exception; neither is rethrown, so shutdown below always runs.
                _logger.LogError(ex, "Unable to connect to {Url} as {Username}: {Message}", url, username, ex.Message);
            }
            catch (Exception ex)
            {

                _logger.LogError(ex, "Unable to connect to {Url} as {Username}: {Message}", url, username, ex.Message);
            }

            _logger.LogInformation("Session stopped for url: {Url} username: {Username}", url, username);

            // Asking the host to stop leads it to call StopAsync, which ends any credential
            // session this worker started.
            _applicationLifetime.StopApplication();
        }

        /// <summary>
        /// Stop any sessions we created by cleaning up wherever we can.
        /// </summary>
        /// <param name="stoppingToken">Cancellation token.</param>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            // Cancels the browser run and waits for it to end before the session is ended.
            await base.StopAsync(stoppingToken);

            // Only ends a session when the credential-session path stored an id; otherwise nothing
            // is sent to the server.
            if (_credSessionId != Guid.Empty)
            {
                await StopCredSessionAsync(_credSessionId);
            }
        }

        /// <summary>
        /// Stop the credential session.
        /// </summary>
        /// <param name="credSessionId">Id of the credential session to stop.</param>
        /// <returns>A task for stopping the session.</returns>
        private async Task StopCredSessionAsync(Guid credSessionId)
        {
            // No JWT is kept from GetPasswordWithAppUser, so this logs in again as the application
            // user with the same configuration keys before stopping the session.
            var appUrl = GetNPSAppUrl();
            var url = GetNPSUrl();
            var appUser = _config["AppUser"];
            var appSecret = _config["AppSecret"];
            var appCert = _config["AppCert"];
            var certificatePassword = _config["AppCertSecret"];
            var jwt = await _npsClientWrapper.LoginAsAppUserAsync(appUrl, appUser!, appSecret!, appCert!, certificatePassword!);
            await _npsClientWrapper.StopActivitySessionAsync(url, jwt!, credSessionId);
        }

        /// <summary>
        /// Tests validity of commandline arguments.
        /// </summary>
        /// <param name="url">URL param, can't be empty.</param>
        /// <param name="username">username param, can't be empty.</param>
        /// <param name="password">password param, can't be empty.</param>
        /// <returns>True if all parts of url is valid. False if not.</returns>
        private bool ValidArgs(string? url, string? username, string? password)
        {
            // Checks all three instead of returning at the first failure, so every missing
            // argument is logged in one pass.
            var allArgsValid = true;
            if (string.IsNullOrEmpty(url))
            {
                _logger.LogInformation("Missing argument: url");
                allArgsValid = false;
            }

            if (string.IsNullOrEmpty(username))
            {
                _logger.LogInformation("Missing argument: usernameOrToken");
                allArgsValid = false;
            }

            if (string.IsNullOrEmpty(password))
            {
                _logger.LogInformation("Missing argument: passwordOrSessionId");
                allArgsValid = false;
            }

            return allArgsValid;
        }
    }
}
