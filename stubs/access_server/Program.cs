/*
 * STAND-IN for the access server, so that launch_worker and velrofen.client can run on this
 * machine. It is not the real server: it answers only the routes that those two clients call,
 * keeps its state in memory, loaded from data.json beside it, and scans or commands no machine.
 * Start it with: dotnet run --project stubs/access_server -- --urls http://localhost:6500
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using velrofen.client;

// Users, credentials, resources, one-time tokens and sessions are read once from data.json at
// startup; everything created afterwards lives only in concurrent dictionaries, and new resources
// go into the loaded list under a lock. Each sign-in route issues a random token mapped to a
// Signin. A user with a two-factor code first gets a partial token, which only /signin2fa turns
// into a full one. The middleware answers 401 to any /api/v1 or /middleWareHub request without a
// full token, before any endpoint runs. An activity session gives out either the stored
// credential's password or a random one made for that session, and only while its status is
// Active. A host scan job is complete as soon as it is created. Recording chunks must arrive in
// index order, and finalize joins them into a .webm file under recordings.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

var data = JsonSerializer.Deserialize<StubData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions(JsonSerializerOptions.Web) { Converters = { new JsonStringEnumConverter() } });

var tokens = new ConcurrentDictionary<string, Signin>();
var oneTimeTokens = new ConcurrentDictionary<Guid, string>(data.OneTimeTokens);
var sessions = new ConcurrentDictionary<Guid, ActivitySession>(data.ActivitySessions.ToDictionary(s => s.Id));
var sessionPasswords = new ConcurrentDictionary<Guid, string>();
var resourcesByHost = new ConcurrentDictionary<Guid, ManagedResource>();
var jobs = new ConcurrentDictionary<Guid, HostScanJobStatus>();
var proxies = new ConcurrentDictionary<Guid, ProxySession>();
var recordings = new ConcurrentDictionary<Guid, List<byte[]>>();

string Issue(string user, bool full)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = new Signin(user, full);
    return token;
}

// The clients send the token as it came, so a JSON string's quotes are taken off here. The hub may
// send it in the query instead of the header.
Signin Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header[7..] : request.Query["access_token"].ToString();
    return tokens.TryGetValue(token.Trim('"'), out var signin) ? signin : null;
}

static IResult Refuse(int status, string message) => Results.Text(message, statusCode: status);
static bool Same(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
static bool Matches(string filter, params string[] fields) =>
    string.IsNullOrEmpty(filter) || fields.Any(f => f?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true);
static IResult Page<T>(IEnumerable<T> items, int skip, int take)
{
    var found = items.ToList();
    return Results.Json(new SearchResult<T> { RecordsTotal = found.Count, Data = found.Skip(skip).Take(take).ToList() });
}

app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if ((path.StartsWithSegments("/api/v1") || path.StartsWithSegments("/middleWareHub")) && Bearer(context.Request) is not { Full: true })
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsync("A live token is needed");
        return;
    }
    await next();
});

app.MapPost("/signinBody", (LoginRequest login) =>
    data.Users.FirstOrDefault(u => u.Login == login.Login && u.Password == login.Password) is { } user
        ? Results.Json(Issue(user.Login, string.IsNullOrEmpty(user.TwoFactorCode)))
        : Refuse(401, "Wrong login or password"));

app.MapPost("/signin2fa", (HttpRequest request, [FromBody] string code) =>
    Bearer(request) is { } pending && data.Users.Any(u => u.Login == pending.User && u.TwoFactorCode == code)
        ? Results.Json(Issue(pending.User, true))
        : Refuse(401, "Wrong code"));

app.MapPost("/WebAppApi/api/v1/AppUserToken", (LoginRequest login) =>
    data.AppUsers.Any(u => u.Login == login.Login && u.Password == login.Password)
        ? Results.Json(Issue(login.Login, true))
        : Refuse(401, "Wrong app user or secret"));

app.MapGet("/WebAppApi/api/v1/AppUserToken", (HttpContext context) =>
    (context.Connection.ClientCertificate?.Subject ?? (Bearer(context.Request) is { Full: true } signin ? signin.User : null)) is { } who
        ? Results.Json(who)
        : Refuse(401, "No client certificate or token"));

app.MapGet("/onetimeusetoken/{token:guid}", (Guid token) =>
    oneTimeTokens.TryRemove(token, out var user) ? Results.Json(Issue(user, true)) : Refuse(401, "Unknown or used token"));

app.MapPost("/api/v1/ActivitySession", (HttpRequest request, ActivitySessionRequest body) =>
{
    var session = new ActivitySession { Id = Guid.NewGuid(), Status = SessionStatus.Active };
    if (body.ActivityName == "Credential Release")
    {
        var credential = data.Credentials.FirstOrDefault(c => Same(c.Domain, body.CredentialDomain) && Same(c.Username, body.CredentialUserName));
        if (credential == null) return Refuse(404, $"No credential {body.CredentialDomain}\\{body.CredentialUserName}");
        session.CredentialId = credential.Id;
        session.LoginAccountName = string.IsNullOrEmpty(credential.Domain) ? credential.Username : $"{credential.Domain}\\{credential.Username}";
    }
    else
    {
        var resource = data.Resources.FirstOrDefault(r => Same(r.Name, body.ManagedResourceName));
        if (resource == null) return Refuse(404, $"No resource {body.ManagedResourceName}");
        session.ResourceId = resource.Id;
        session.LoginAccountName = Bearer(request).User;
        sessionPasswords[session.Id] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
    }
    sessions[session.Id] = session;
    return Results.Json(session);
});

app.MapGet("/api/v1/ActivitySession/{id:guid}", (Guid id) =>
    sessions.TryGetValue(id, out var session) ? Results.Json(session) : Refuse(404, "No such activity session"));

app.MapGet("/api/v1/ActivitySession/{id:guid}/Password", (Guid id) =>
{
    if (!sessions.TryGetValue(id, out var session)) return Refuse(404, "No such activity session");
    if (session.Status != SessionStatus.Active) return Refuse(409, $"The session is {session.Status}");
    return Results.Json(sessionPasswords.TryGetValue(id, out var made) ? made : data.Credentials.First(c => c.Id == session.CredentialId).Password);
});

app.MapDelete("/api/v1/ActivitySession/{id:guid}", (Guid id) =>
{
    if (!sessions.TryGetValue(id, out var session)) return Refuse(404, "No such activity session");
    session.Status = SessionStatus.Complete;
    return Results.Ok();
});

app.MapGet("/api/v1/Credential/{id:guid}", (Guid id) =>
    data.Credentials.FirstOrDefault(c => c.Id == id) is { } credential ? Results.Json(credential) : Refuse(404, "No such credential"));

app.MapGet("/api/v1/Credential/Search", (int skip, int take, string filterText, CredentialType credentialType) =>
    Page(data.Credentials.Where(c => (credentialType == CredentialType.Any || c.Type == credentialType)
        && Matches(filterText, c.Name, c.Domain, c.Username, c.Description)).Cast<Credential>(), skip, take));

app.MapGet("/api/v1/ManagedResource/Search", (int skip, int take, string filterText) =>
{
    lock (data.Resources) return Page(data.Resources.Where(r => Matches(filterText, r.Name, r.DnsHostName, r.IPAddress)), skip, take);
});

app.MapPost("/api/v1/HostScanJob", (List<HostScanJobRequest> requests) =>
{
    var job = new HostScanJobStatus { Id = Guid.NewGuid(), Status = ActionStatus.Complete };
    foreach (var request in requests)
    {
        var hostId = Guid.NewGuid();
        var resource = new ManagedResource { Id = Guid.NewGuid(), Name = request.DnsHostName ?? request.IPAddress, DnsHostName = request.DnsHostName, IPAddress = request.IPAddress, OS = request.Os };
        lock (data.Resources) data.Resources.Add(resource);
        resourcesByHost[hostId] = resource;
        job.HostScanHostStatus.Add(new HostScanHostStatus
        {
            HostScanHostId = Guid.NewGuid(), HostId = hostId, Name = resource.Name, DnsHostName = request.DnsHostName,
            IpAddress = request.IPAddress, Os = request.Os, Status = ActionStatus.Complete
        });
    }
    jobs[job.Id] = job;
    return Results.Json(job);
});

app.MapGet("/api/v1/HostScanJob/{id:guid}", (Guid id) =>
    jobs.TryGetValue(id, out var job) ? Results.Json(job) : Refuse(404, "No such host scan job"));

app.MapGet("/api/v1/ManagedResource/ByHostId/{hostId:guid}", (Guid hostId) =>
    resourcesByHost.TryGetValue(hostId, out var resource) ? Results.Json(resource) : Refuse(404, "No resource for that host"));

app.MapPost("/api/v1/ProxySession", (ProxySessionRequest body) =>
{
    if (!sessions.ContainsKey(body.ActivitySessionId)) return Refuse(404, "No such activity session");
    var now = DateTime.UtcNow;
    var proxy = new ProxySession
    {
        Id = Guid.NewGuid(), ActivitySessionId = body.ActivitySessionId, Type = body.Type, Record = true, Active = true,
        StartDateTimeUtc = now, CreatedDateTimeUtc = now, ModifiedDateTimeUtc = now
    };
    proxies[proxy.Id] = proxy;
    return Results.Json(proxy);
});

app.MapDelete("/api/v1/ProxySession/{id:guid}", (Guid id) =>
{
    if (!proxies.TryGetValue(id, out var proxy)) return Refuse(404, "No such proxy session");
    proxy.Active = false;
    proxy.EndDateTimeUtc = proxy.ModifiedDateTimeUtc = DateTime.UtcNow;
    return Results.Ok();
});

app.MapPost("/api/v1/websiterecordings/chunks", (RecordingChunk chunk) =>
{
    if (!proxies.TryGetValue(chunk.ProxySessionId, out var proxy) || proxy.ActivitySessionId != chunk.ActivitySessionId)
        return Refuse(404, "No such proxy session");
    var parts = recordings.GetOrAdd(proxy.Id, _ => new List<byte[]>());
    lock (parts)
    {
        if (chunk.Index != parts.Count) return Refuse(400, $"Expected chunk {parts.Count}, got {chunk.Index}");
        parts.Add(Convert.FromBase64String(chunk.Base64));
    }
    return Results.Ok();
});

app.MapPost("/api/v1/websiterecordings/{activitySessionId:guid}/{proxySessionId:guid}/finalize", (Guid activitySessionId, Guid proxySessionId) =>
{
    if (!recordings.TryGetValue(proxySessionId, out var parts) || proxies[proxySessionId].ActivitySessionId != activitySessionId)
        return Refuse(404, "No recording for that session");
    var folder = Path.Combine(AppContext.BaseDirectory, "recordings");
    Directory.CreateDirectory(folder);
    lock (parts) File.WriteAllBytes(Path.Combine(folder, $"{proxySessionId}.webm"), parts.SelectMany(p => p).ToArray());
    return Results.Ok();
});

app.MapHub<MiddleWareHub>("/middleWareHub");

app.Run();

class StubData
{
    public List<StubUser> Users { get; set; }
    public List<LoginRequest> AppUsers { get; set; }
    public List<StubCredential> Credentials { get; set; }
    public List<ManagedResource> Resources { get; set; }
    public Dictionary<Guid, string> OneTimeTokens { get; set; }
    public List<ActivitySession> ActivitySessions { get; set; }
}

class StubUser : LoginRequest
{
    public string TwoFactorCode { get; set; }
}

class StubCredential : Credential
{
    public CredentialType Type { get; set; }
}

record Signin(string User, bool Full);

record RecordingChunk(string Base64, Guid ActivitySessionId, Guid ProxySessionId, int Index);

class MiddleWareHub : Hub
{
}
