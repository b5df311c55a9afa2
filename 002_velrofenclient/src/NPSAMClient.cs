/*
 * Wraps the server's REST API and live hub around one HttpClient that lives as long as this
 * object. Each sign-in call stores the raw response body as a bearer token on the client's default
 * headers, so every later call carries it. Every other method builds a URL from _baseUrl, sends
 * one request and deserializes JSON on success. Any non-success status throws an Exception whose
 * message is the status code, a colon and the response body. Calls chain through ids: a started
 * activity session's Id opens a proxy session, and that proxy session's Id and ActivitySessionId
 * address recording chunks, finalizing and ending.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace velrofen.client
{
    public class NPSAMClient : IDisposable
    {
        /// <summary>
        /// Sent as Login by both password sign-ins; the two-factor call does not send it.
        /// </summary>
        private readonly string _username;
        /// <summary>
        /// Read only by CreateClient, so it must be assigned before CreateClient runs in a
        /// constructor.
        /// </summary>
        private readonly string _certificatePath;
        private readonly string _certificatePassword;
        /// <summary>
        /// Set only by SetAuthorizationHeader. The hub connection refuses to be built while this is
        /// null or empty, and it is read again each time the hub asks for a token, so a later
        /// sign-in's token is picked up.
        /// </summary>
        private string _token;
        /// <summary>
        /// Prefix for every request URL. Only the hub URL trims trailing slashes, so a base ending
        /// in "/" yields "//" in the REST paths.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Makes Dispose(bool) run its body once; later calls do nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Shared by every call. It carries the bearer header and a cookie container, so cookies
        /// set by earlier responses are sent again on later requests from this instance.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Null until ConnectToNPSAMHubAsync builds it.
        /// </summary>
        private HubConnection _connection;

        /// <summary>
        /// Both steps matter: the header authorizes HTTP calls, while the field is what the hub
        /// token provider and the hub sign-in check read. The token is the raw response body, so
        /// any quotes in that body go into the header as they are.
        /// </summary>
        private void SetAuthorizationHeader(string token)
        {
            _token = token;
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        /// <summary>
        /// Builds the handler once per instance: TLS 1.2 only, an optional client certificate and a
        /// fresh cookie container. A missing certificate file or a wrong password throws from the
        /// X509Certificate2 constructor, so the NPSAMClient constructor fails before any request is
        /// made.
        /// </summary>
        private HttpClient CreateClient(bool skipCertificateCheck)
        {
            HttpClientHandler handler = new HttpClientHandler();

            if (skipCertificateCheck)
            {
                handler.ServerCertificateCustomValidationCallback = (
                        HttpRequestMessage requestMessage,
                        X509Certificate2 certificate,
                        X509Chain chain,
                        System.Net.Security.SslPolicyErrors sslErrors
                    ) => { return sslErrors == System.Net.Security.SslPolicyErrors.None; };
            }

            // Only TLS 1.2 is offered, so a server that accepts only other protocol versions fails
            // at the handshake of the first request.
            handler.SslProtocols = SslProtocols.Tls12;

            // The certificate is attached only when a path was given; the username-only
            // constructor leaves the path null, so requests go without one.
            if (!String.IsNullOrEmpty(_certificatePath))
            {                
                X509Certificate2 clientCertificate = new X509Certificate2(_certificatePath, _certificatePassword);
                // Manual makes the handler present the certificates added to ClientCertificates
                // instead of choosing one itself.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                Console.WriteLine("Using SerialNumber: " + clientCertificate.SerialNumber + " Subject: " + clientCertificate.Subject);
                handler.ClientCertificates.Add(clientCertificate);
            }

            handler.CookieContainer = new CookieContainer();

            // Passing true makes disposing the HttpClient also dispose this handler, and with it
            // the loaded certificate collection.
            return new HttpClient(handler, true);
        }
               /// <summary>
        /// Constructor for NPSAMClient
        /// </summary>
        /// <param name="username">The username used to sign in</param>
        /// <param name="url">The base url to use to access SB-PAM.  Defaults to https://localhost:6500</param>
        public NPSAMClient(string username, string url = "https://localhost:6500")
        {
            _username = username;
            // CreateClient runs after _username is set; in this overload the certificate fields
            // stay null, so no client certificate is attached.
            _client = CreateClient(skipCertificateCheck: false);
            _baseUrl = url;

        }

        /// <summary>
        /// Constructor for NPSAMClient
        /// </summary>
        /// <param name="username">The username used to sign in</param>
        /// <param name="certificatePath">The path to the Smart Certificate file</param>
        /// <param name="certificatePassword">The password to decrypt the Smart Certificate file</param>
        /// <param name="url">The base url to use to access SB-PAM.  Defaults to https://localhost:6500</param>
        public NPSAMClient(string username, string certificatePath, string certificatePassword, string url = "https://localhost:6500")
        {
            _username = username;
            _certificatePath = certificatePath;
            _certificatePassword = certificatePassword;
            // The certificate fields are assigned above this call because CreateClient reads them.
            _client = CreateClient(skipCertificateCheck: false);
            _baseUrl = url;
        }


        /// <summary>
        /// Gets or Sets the base url for the SB-PAM web app.  Defaults to "https://localhost:6500"
        /// </summary>
        public string BaseUrl { get => _baseUrl; set => _baseUrl = value; }
        /// <summary>
        /// Posts the login name and password to the app user token endpoint; on success the
        /// response body becomes the bearer token.
        /// </summary>
        public async Task AppUserSigninAsync(string password)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new LoginRequest { Login = _username, Password = password }), Encoding.UTF8, "application/json");

            var uri = _baseUrl + "/WebAppApi/api/v1/AppUserToken";

            if (_baseUrl.ToLower().Contains("/api/v1/appusertoken"))
                uri = _baseUrl;

            var response = await _client.PostAsync(uri, content);

            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                SetAuthorizationHeader(responseString);
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }

        /// <summary>
        /// Streams the file to the server in pieces of up to 65536 bytes, each base64-encoded into
        /// a JSON chunk carrying both session ids and a running index from 0, posted one at a time.
        /// For a 150,000-byte file that reads fully each time, this gives chunks of 65536, 65536
        /// and 18928 bytes with indexes 0, 1 and 2. An empty file sends nothing. A failed post
        /// throws at once, and the chunks already sent stay on the server.
        /// </summary>
        public async Task UploadSessionRecordingAsync(ProxySession proxySession, string webmFilename)
        {

            string uri = _baseUrl + "/api/v1/websiterecordings/chunks";
            using (FileStream source = new System.IO.FileStream(webmFilename, FileMode.Open, System.IO.FileAccess.Read))
            {
                int bufferSize = 65536;
                // The buffer is reused across reads. Only the first bytesRead bytes are encoded,
                // so leftover bytes from a longer earlier read are never sent.
                Byte[] buffer = new Byte[bufferSize];
                
                int index = 0;
                int bytesRead = await source.ReadAsync(buffer, 0, bufferSize);
                // ReadAsync returns 0 only at end of file. It may return fewer than 65536 bytes
                // before that, so chunk sizes can vary, but indexes stay consecutive.
                while (bytesRead > 0)
                {

                    var content = new StringContent(
                            JsonConvert.SerializeObject(
                                new WebSiteRecordingChunk
                                {
                                    Base64 = Convert.ToBase64String(buffer, 0, bytesRead),
                                    ActivitySessionId = proxySession.ActivitySessionId,
                                    ProxySessionId = proxySession.Id,
                                    Index = index
                                }),
                            Encoding.UTF8, "application/json");

                    var response = await _client.PostAsync(uri, content);

                    if (!response.IsSuccessStatusCode)
                    {
                        var code = response.StatusCode;
                        var error = await response.Content.ReadAsStringAsync();
                        throw new Exception($"{code}: {error}");
                    }
                    // The index advances only after the server accepted the chunk, so indexes sent
                    // are gap-free.
                    index++;
                    bytesRead = await source.ReadAsync(buffer, 0, bufferSize);
                }
            }
        }

        /// <summary>
        /// Sends a DELETE for the session's Id; success returns nothing.
        /// </summary>
        public async Task EndActivitySession(ActivitySession activitySession)
        {
            var uri = $"{_baseUrl}/api/v1/activitysession/{activitySession.Id}";
            
            var response = await _client.DeleteAsync(uri);

            if (!response.IsSuccessStatusCode)
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
            
        }

        /// <summary>
        /// Posts with no body to a route built from both ids, marking the uploaded chunks for this
        /// proxy session as complete. Uploads are awaited one by one, so calling this after
        /// UploadSessionRecordingAsync returns means every chunk was accepted.
        /// </summary>
        public async Task EndRecordingAsync(ProxySession proxySession)
        {
            string uri = $"{_baseUrl}/api/v1/websiterecordings/{proxySession.ActivitySessionId}/{proxySession.Id}/finalize";
           
            var response = await _client.PostAsync(uri, null);

            if (!response.IsSuccessStatusCode)
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }            
        }

        /// <summary>
        /// The id is an activity session's Id, and the type is always "WebSite". The returned
        /// ProxySession supplies the Id and ActivitySessionId that recording upload, finalize and
        /// EndProxySessionAsync need.
        /// </summary>
        public async Task<ProxySession> CreateProxySessionAsync(Guid id)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new ProxySessionRequest { ActivitySessionId = id, Type = "WebSite" }), Encoding.UTF8, "application/json");

            var uri = _baseUrl + "/api/v1/ProxySession";

            var response = await _client.PostAsync(uri, content);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ProxySession>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }

        public async Task EndProxySessionAsync(ProxySession proxySession)
        {
            var uri = $"{_baseUrl}/api/v1/ProxySession/{proxySession.Id}";

            var response = await _client.DeleteAsync(uri);

            if (response.IsSuccessStatusCode)
            {
                return;
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }

        /// <summary>
        /// Builds the hub connection at the base URL plus "/middleWareHub", registers a handler
        /// that restarts it after it closes, and starts it. It throws if no sign-in has stored a
        /// token, and the returned task fails if the connection cannot be made.
        /// </summary>
        public Task ConnectToNPSAMHubAsync()
        {
            if (String.IsNullOrEmpty(_token))
                throw new Exception("Signin before connecting to Hub.");

            _connection = new HubConnectionBuilder()
                .WithUrl($"{_baseUrl.TrimEnd('/')}/middleWareHub", options =>
                {
                    // The lambda reads _token when it is invoked, not when it is built, so a token
                    // replaced by a later sign-in is used on the next connect.
                    options.AccessTokenProvider = () => Task.FromResult(_token);
                })
                .Build();

            _connection.Closed += async (error) =>
            {
                // Random.Next(0, 5) returns 0 to 4, so the wait before reconnecting is 0, 1000,
                // 2000, 3000 or 4000 ms. This spreads out reconnects from many clients.
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await _connection.StartAsync();
            };
            return _connection.StartAsync();
        }

        /// <summary>
        /// Posts the login name and password to "/signinBody"; on success the response body becomes
        /// the bearer token.
        /// </summary>
        public async Task SigninAsync(string password)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new LoginRequest { Login = _username, Password = password }), Encoding.UTF8, "application/json");

            var uri = _baseUrl + "/signinBody";
            var response = await _client.PostAsync(uri, content);
                        
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                SetAuthorizationHeader(responseString);
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }
        public async Task Signin2faAsync(string code)
        {
            // The code is serialized as a JSON string, so 123456 passed as "123456" is posted as
            // "\"123456\"". No username is sent with it.
            var content = new StringContent(JsonConvert.SerializeObject(code), Encoding.UTF8, "application/json");
            
            var uri = _baseUrl + "/signin2fa";
            var response = await _client.PostAsync(uri, content);
            
            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                SetAuthorizationHeader(responseString);
            }
            else
            {
                var responseCode = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{responseCode}: {error}");
            }
        }

        /// <summary>
        /// Starts a session naming only the activity and the resource by name; the other request
        /// fields are sent as JSON nulls. The returned Id is what GetActivitySessionAsync,
        /// EndActivitySession and CreateProxySessionAsync take.
        /// </summary>
        public async Task<ActivitySession> StartResourceSessionAsync(string activityName, string resourceName)    
        {
            var content = new StringContent(JsonConvert.SerializeObject(new ActivitySessionRequest { ActivityName = activityName, ManagedResourceName = resourceName }), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(_baseUrl + "/api/v1/ActivitySession", content);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ActivitySession>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        public async Task<ActivitySession> StartCredentialSessionAsync(string domain, string username)
        {
            // The activity name is always "Credential Release", and the credential is picked by
            // domain and user name instead of by id or resource.
            var content = new StringContent(JsonConvert.SerializeObject(new ActivitySessionRequest { ActivityName = "Credential Release", CredentialDomain = domain, CredentialUserName = username }), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(_baseUrl + "/api/v1/ActivitySession", content);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ActivitySession>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        /// <summary>
        /// Sends showpassword=true in the query, so the returned Credential can carry the Password
        /// value.
        /// </summary>
        public async Task<Credential> GetCredentialAsync(Guid userCredentialId)
        {
            var response = await _client.GetAsync($"{_baseUrl}/api/v1/credential/{userCredentialId}?showpassword=true");

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<Credential>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        /// <summary>
        /// The id is formatted into the path with ToString, so a Guid appears in its hyphenated
        /// form.
        /// </summary>
        public async Task StopActivitySessionAsync(object id)
        {
            var response = await _client.DeleteAsync($"{_baseUrl}/api/v1/ActivitySession/{id}");
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        /// <summary>
        /// Fetches the session's current state, including Status and the ids set on it, as a fresh
        /// object on each call.
        /// </summary>
        public async Task<ActivitySession> GetActivitySessionAsync(Guid id)
        {
            var response = await _client.GetAsync($"{_baseUrl}/api/v1/ActivitySession/{id}");

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ActivitySession>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        /// <summary>
        /// Returns the response body as raw text without JSON parsing, so any quoting the server
        /// adds stays in the string.
        /// </summary>
        public async Task<string> GetActivitySessionPasswordAsync(Guid id)
        {
            var response = await _client.GetAsync($"{_baseUrl}/api/v1/ActivitySession/{id}/Password");

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }

        /// <summary>
        /// Sends a GET to the same URL AppUserSigninAsync would post to, using the same base-URL
        /// rule, and returns the body. The request carries only what this client already holds: the
        /// client certificate, any cookies and any bearer header.
        /// </summary>
        public async Task<string> TestCertificateAsync()
        {
            var uri = _baseUrl + "/WebAppApi/api/v1/AppUserToken";

            if (_baseUrl.ToLower().Contains("/api/v1/appusertoken"))
                uri = _baseUrl;

            var response = await _client.GetAsync(uri);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }

        /// <summary>
        /// Disposes the HttpClient, and with it the handler and certificates, only when called with
        /// disposing true. The flag turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _client.Dispose();
                }
                
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds the query through a parsed collection, so values are URL-encoded; a filter of
        /// "web 01" becomes FilterText=web+01. With the defaults, items 0 to 99 are requested, and
        /// skip 100 with take 100 asks for the next hundred.
        /// </summary>
        public async Task<SearchResult<ManagedResource>> SearchResourcesAsync(string filterText, int skip = 0, int take = 100)
        {
            var builder = new UriBuilder(_baseUrl + "/api/v1/ManagedResource/Search");
            var query = HttpUtility.ParseQueryString(builder.Query);
            query["Skip"] = $"{skip}";
            query["Take"] = $"{take}";
            query["FilterText"] = filterText;
            builder.Query = query.ToString();
            var uri = builder.ToString();
            var response = await _client.GetAsync(uri);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<SearchResult<ManagedResource>>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }
        public async Task<HostScanJobStatus> AddResourceAsync(HostScanJobRequest jobRequest)
        {
            // The single request is wrapped in a one-element list, while the response is read as
            // one HostScanJobStatus. Its Id is what GetHostScanJobStatusAsync takes.
            var content = new StringContent(JsonConvert.SerializeObject(new List<HostScanJobRequest> { jobRequest }), Encoding.UTF8, "application/json");

            var uri = _baseUrl + "/api/v1/HostScanJob";
            var response = await _client.PostAsync(uri, content);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<HostScanJobStatus>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }
        public async Task<HostScanJobStatus> GetHostScanJobStatusAsync(Guid resultId)
        {
            // Re-reads a scan job by the Id returned from AddResourceAsync. Each
            // HostScanHostStatus in the result may carry a HostId for GetResourceByHostIdAsync.
            var response = await _client.GetAsync($"{_baseUrl}/api/v1/HostScanJob/{resultId}");

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<HostScanJobStatus>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }
        public async Task<SearchResult<Credential>> SearchCredentialsAsync(string filterText, CredentialType credentialType, int skip = 0, int take = 100)
        {
            var builder = new UriBuilder(_baseUrl + "/api/v1/Credential/Search");
            var query = HttpUtility.ParseQueryString(builder.Query);
            query["Skip"] = $"{skip}";
            query["Take"] = $"{take}";
            query["FilterText"] = filterText;
            // The enum is sent by member name, not number, so CredentialType.Any is sent as "Any"
            // rather than -1.
            query["CredentialType"] = credentialType.ToString();
            builder.Query = query.ToString();
            var uri = builder.ToString();
            var response = await _client.GetAsync(uri);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<SearchResult<Credential>>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }

        }
        public async Task<ManagedResource> GetResourceByHostIdAsync(Guid hostId)
        {
            // Takes a host id such as a set HostScanHostStatus.HostId and returns the managed
            // resource built for that host.
            var response = await _client.GetAsync($"{_baseUrl}/api/v1/ManagedResource/ByHostId/{hostId}");

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ManagedResource>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                var code = response.StatusCode;
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"{code}: {error}");
            }
        }
    }
}
