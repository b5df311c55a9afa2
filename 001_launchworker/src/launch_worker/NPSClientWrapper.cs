/*
 * Client for a REST service that issues application-user tokens, starts and stops activity
 * sessions and releases credential passwords. Each caller passes a list of base URLs. The private
 * Get, Post, Delete and Download helpers build a fresh RestClient for each URL and move to the
 * next one only when an HttpRequestException is thrown; once the list is exhausted they throw a
 * plain Exception. A typical flow gets a JWT, starts a credential session and waits for it to
 * become active, reads its password, and later deletes the session.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using velrofen.client;

namespace launch_worker;

public class NPSClientWrapper : INPSClientWrapper
{
    private readonly ILogger _logger;
    /// <summary>
    /// Read once from the InsecureSkipVerify setting; when true, every client built here accepts
    /// any server certificate.
    /// </summary>
    private readonly bool _insecureSkipVerify;

    public NPSClientWrapper(IConfiguration configuration, ILogger<NPSClientWrapper> logger)
    {
        _insecureSkipVerify = configuration.GetValue<bool>("InsecureSkipVerify");
        _logger = logger;
    }

    /// <summary>
    /// Builds one client per base URL. The JWT becomes a bearer authenticator, and the optional
    /// client certificate is presented during the TLS handshake.
    /// </summary>
    private RestClient CreateRestClient(string url, string? jwt=null, X509Certificate2? clientCertificate=null)
    {
        var options = new RestClientOptions(url)
        {
            ThrowOnAnyError = false,
            FailOnDeserializationError = true
        };

        if (!string.IsNullOrEmpty(jwt))
        {
            options.Authenticator = new JwtAuthenticator(jwt);
        }

        if (_insecureSkipVerify)
        {
            options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
        }

        if (clientCertificate != null)
        {
            options.ClientCertificates = new X509Certificate2Collection(clientCertificate);
        }
        
        return new RestClient(options);
    }

    public async Task<string?> GetJwtAsync(List<string> url, Guid token, CancellationToken stoppingToken)
    {
        _logger.LogDebug("GetJwtAsync: {Url}", url);

        // This call carries no JWT; the one-time token is part of the path and the response is
        // deserialized as a string.
        var requestUrl = $"/onetimeusetoken/{token}";
        var request = new RestRequest(requestUrl, Method.Get)
            .AddHeader("Accept", "application/json");
        return await GetAsync<string>(url, requestUrl, request, null, null, stoppingToken);
    }
    
    /// <summary>
    /// Same failover as the other helpers: an HttpRequestException on one base URL is logged at
    /// debug level and the next URL is tried. Any other exception, including cancellation,
    /// propagates at once.
    /// </summary>
    private async Task<RestResponse> DeleteAsync(List<string> urls, string requestUrl, RestRequest request, string? jwt=null, X509Certificate2? clientCertificate=null, CancellationToken stoppingToken=default)
    {
        foreach (var url in urls)
        {
            try { 
                var client = CreateRestClient(url, jwt, clientCertificate);

                return await client.DeleteAsync(request, stoppingToken);

            }
            catch (HttpRequestException hre)
            {
                _logger.LogDebug("Http request failed using {Url}: {Message}", url, hre.Message);
            }
        }
        throw new Exception($"Unable to complete request {requestUrl}");

    }

    /// <summary>
    /// The typed variant returns the deserialized body; the untyped PostAsync below returns the raw
    /// response so callers can read its status and content.
    /// </summary>
    private async Task<T?> PostAsync<T>(List<string> urls, string requestUrl, RestRequest request, string? jwt=null, X509Certificate2? clientCertificate=null, CancellationToken stoppingToken=default)
    {
        foreach (var url in urls)
        {
            try {
                _logger.LogDebug("PostAsync: {url}{RequestUrl} {HasJwt}", url, requestUrl, jwt!=null);

                var client = CreateRestClient(url, jwt, clientCertificate);

                return await client.PostAsync<T>(request, stoppingToken);

            }
            catch (HttpRequestException hre)
            {
                _logger.LogDebug("Http request failed using {Url}: {Message}", url, hre.Message);
            }
        }

        throw new Exception($"Unable to complete request {requestUrl}");
    }

    private async Task<RestResponse?> PostAsync(List<string> urls, string requestUrl, RestRequest request, string? jwt=null, X509Certificate2? clientCertificate=null, CancellationToken stoppingToken=default)
    {
        foreach (var url in urls)
        {
            try
            {
                 _logger.LogDebug("PostAsync: {url}{RequestUrl}", url, requestUrl);

                var client = CreateRestClient(url, jwt, clientCertificate);

                return await client.PostAsync(request, stoppingToken);
                
            }
            catch (HttpRequestException hre)
            {
                _logger.LogDebug("Http request failed using {Url}: {Message}", url, hre.Message);
            }
        }
        throw new Exception($"Unable to complete request {requestUrl}");
    }

    /// <summary>
    /// Unlike GetAsync, a null body here also moves on to the next URL instead of being returned.
    /// </summary>
    private async Task<byte[]> DownloadDataAsync(List<string> urls, string requestUrl, RestRequest request, string? jwt=null, X509Certificate2? clientCertificate=null, CancellationToken stoppingToken=default)
    {
        foreach (var url in urls)
        {
            try
            {
                _logger.LogDebug("DownloadDataAsync: {url}{RequestUrl}", url, requestUrl);

                var client = CreateRestClient(url, jwt, clientCertificate);

                var response = await client.DownloadDataAsync(request, stoppingToken);
                
                if (response != null)
                {
                    _logger.LogDebug("Successfully downloaded {Url}{RequestUrl}", url, requestUrl);    
                    return response;       
                }
                
                _logger.LogDebug("No return value from {Url}{RequestUrl}", url, requestUrl);
                
            }
            catch (HttpRequestException hre)
            {
                _logger.LogDebug("Http request failed using {Url}: {Message}", url, hre.Message);
            }
        }

        throw new Exception($"Unable to complete request {requestUrl}");
    }

    private async Task<T?> GetAsync<T>(List<string> urls, string requestUrl, RestRequest request, string? jwt=null, X509Certificate2? clientCertificate=null, CancellationToken stoppingToken=default)
    {
        foreach (var url in urls)
        {
            try
            {
                _logger.LogDebug("GetAsync: {url}{RequestUrl}", url, requestUrl);

                var client = CreateRestClient(url, jwt, clientCertificate);
                
                var response = await client.GetAsync<T>(request, stoppingToken);
                // A null result is returned as is rather than trying the next URL; only an
                // HttpRequestException causes failover.
                if (response != null)
                {
                    _logger.LogDebug("Successful Get {Url}/{RequestUrl}", url, requestUrl);
                }
                else
                {
                    _logger.LogDebug("Unable to Get {Url}/{RequestUrl}", url, requestUrl);
                }

                return response;
                
            }

            catch (HttpRequestException hre)
            {
                _logger.LogDebug("Http request failed using {Url}: {Message}", url, hre.Message);
            }
            
        }

        throw new Exception($"Unable to complete request {requestUrl}");
    }

    /// <summary>
    /// Reads the session password through the download helper, so the raw body is processed rather
    /// than a deserialized value.
    /// </summary>
    public async Task<string> GetSessionPasswordAsync(List<string> urlList, string jwt, Guid sessionId)
    {
        _logger.LogDebug("GetSessionPasswordAsync: {SessionId}", sessionId);

        var requestUrl = $"/api/v1/ActivitySession/{sessionId}/Password";
        var request = new RestRequest(requestUrl, Method.Get)
            .AddHeader("Accept", "application/json");

        var result = await DownloadDataAsync(urlList, requestUrl, request, jwt);
        var retVal = Encoding.UTF8.GetString(result);

        // The bytes are decoded as UTF-8 and the first and last characters are dropped. The
        // five-character body "abc", quotes included, yields abc. A body shorter than two
        // characters makes Remove throw.
        return retVal.Remove(retVal.Length - 1, 1).Remove(0, 1);
    }


    /// <summary>
    /// Gives the same result as GetSessionPasswordAsync; only the debug log line differs.
    /// </summary>
    public async Task<string> GetPasswordAsync(List<string> url, string jwt, Guid sessionId)
    {
        _logger.LogDebug("GetPasswordAsync: {Url} {SessionId}", url, sessionId);

        return await GetSessionPasswordAsync(url, jwt, sessionId);
    }
    
    public async Task<string> GetCredentialPasswordAsync(List<string> url, string jwt, Guid credentialId)
    {
        _logger.LogDebug("GetCredentialAsync: {Url} {CredentialId}", url, credentialId);

        var requestUrl = $"api/v1/Credential/{credentialId}";
        var request = new RestRequest(requestUrl, Method.Get);
        var credential = await GetAsync<Credential>(url, requestUrl, request, jwt);
       
        // If the lookup returns null, reading Password throws a NullReferenceException.
        return credential!.Password;
    }

    public async Task<string?> GetUserFromSessionAsync(List<string> url, string jwt, Guid sessionId)
    {
        ActivitySession activitySession = await GetActivitySessionAsync(url, jwt, sessionId); 

        return activitySession.LoginAccountName;
    }
    
    public async Task<string?> LoginAsAppUserAsync(List<string> urls, string appUser, string appSecret, string appCert, string appCertSecret)
    {
        try
        {
            var loginBody = new LoginPayload()
            {
                Login = appUser,
                Password = appSecret
            };

            // appCert is loaded as a certificate file protected by appCertSecret and is disposed
            // when the method ends, after the POST has completed.
            using var appX509Cert = new X509Certificate2(appCert, appCertSecret);

            var requestUrl = "/WebAppApi/api/v1/AppUserToken";

            var localUrls = new List<string>();
            
            foreach (var url in urls)
            {
                if (url.Contains("/api/v1/appusertoken", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestUrl = "/api/v1/appusertoken";
                    localUrls.Add(url.Replace(requestUrl, "", StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    localUrls.Add(url);
                }
            }
            
            _logger.LogDebug("LoginAsAppUserAsync: {RequestUrl} as {AppUser}", requestUrl, appUser);
            
            var request = new RestRequest(requestUrl)
                .AddHeader("Accept", "application/json")
                .AddBody(loginBody);

            // This request is authenticated by the client certificate and the login body, not by a
            // JWT. Failures are logged and rethrown below.
            var jwt = await PostAsync<string>(localUrls, requestUrl, request, null, appX509Cert);

            if (!string.IsNullOrEmpty(jwt))
            {
                _logger.LogDebug("Successfully logged in as {AppUser}", appUser);
            }
            return jwt;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to login as AppUser: {Username}", appUser);
            throw;
        }
    }

    public async Task<ActivitySession> GetActivitySessionAsync(List<string> url, string jwt, Guid sessionId)
    {
        _logger.LogDebug("GetActivitySessionAsync: {SessionId}", sessionId);

        var requestUrl = $"/api/v1/ActivitySession/{sessionId}";
        
        _logger.LogDebug("GetActivitySessionAsync: {RequestUrl}", requestUrl);
        
        var request = new RestRequest(requestUrl, Method.Get)
            .AddHeader("Accept", "application/json");

        return await GetAsync<ActivitySession>(url, requestUrl, request, jwt);
    }
        
    public async Task<ActivitySession> WaitForActivitySessionAsync(List<string> url, string jwt, Guid sessionId)
    {
        var activitySession = await GetActivitySessionAsync(url, jwt, sessionId);

        // Relies on the SessionStatus order: every status before Active counts as pending and the
        // session is fetched again, using the Id from the latest response.
        while (activitySession!.Status < SessionStatus.Active)
        {
            activitySession = await GetActivitySessionAsync(url, jwt, activitySession.Id);
        }

        return activitySession;
    }

    /// <summary>
    /// Requests a session for the Credential Release activity on the given domain and user name,
    /// then waits until that session is Active.
    /// </summary>
    public async Task<velrofen.client.ActivitySession?> StartCredentialSessionAsync(List<string> url, string jwt, string? domain, string username)
    {
        // The response is kept outside the try so the catch can report its status and body.
        RestResponse? response = null;
        try
        {
            _logger.LogDebug("StartCredentialSessionAsync: {Url} {Domain} {Username}", url, domain, username);
        
            var requestUrl = "/api/v1/ActivitySession";
            
            _logger.LogDebug("GetUserFromSessionAsync: {Url}{RequestUrl}", url, requestUrl);

            var activitySessionRequest = new ActivitySessionRequest()
            {
                ActivityName = "Credential Release",
                CredentialDomain = domain,
                CredentialUserName = username
            };

            var request = new RestRequest(requestUrl)
                .AddHeader("Accept", "application/json")
                .AddBody(activitySessionRequest);

            response = await PostAsync(url, requestUrl, request, jwt);

            // Only the Id of the created session is taken from this body; the method returns the
            // later session that has reached Active.
            var newActivitySession = JsonConvert.DeserializeObject<velrofen.client.ActivitySession>(response!.Content!);

            return await WaitForActivitySessionAsync(url, jwt, newActivitySession.Id);
        
        }
        catch (HttpRequestException hre)
        {
            _logger.LogError("Unable to start Credential session: {StatusCode} {StatusText}", hre.StatusCode, hre.Message);
            throw;
        }
        catch (Exception e)
        {
            // When a response exists, its body text becomes the message of the new Exception. When
            // every URL failed, the helper's own Exception arrives here with response still null
            // and is rethrown.
            if (response != null)
            {
                _logger.LogError("Unable to start Credential session: {StatusCode} {StatusText}", response.StatusCode, response.Content);
                throw new Exception(response.Content);
            }

            _logger.LogError(e, "Unable to get credential for session");
        
            throw;
        }
    }

    public async Task StopActivitySessionAsync(List<string> url, string jwt, Guid sessionId)
    {
        _logger.LogDebug("StopActivitySessionAsync: {SessionId}", sessionId);

        var requestUrl = $"/api/v1/ActivitySession/{sessionId}";
        
        _logger.LogDebug("StopActivitySessionAsync: {RequestUrl}", requestUrl);
        
        // No method is set on the request; the DeleteAsync helper sends it as DELETE.
        var request = new RestRequest(requestUrl)
            .AddHeader("Accept", "application/json");

        await DeleteAsync(url, requestUrl, request, jwt);
    }

    /// <summary>
    /// Serialized as the body of the app-user token request.
    /// </summary>
    private class LoginPayload
    {
        public string Login { get; set; }

        public string Password { get; set; }
    }
}
