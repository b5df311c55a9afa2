/*
 * Tests of NPSAMClient from the velrofen.client library against the shared access_server, plus its
 * console Logger. Each test signs in its own client, mostly as admin. The tests check the client's
 * results and the server's refusals, which reach the caller as exceptions whose message is the
 * HTTP status name, a colon and the server's text. The server keeps its state in memory for the
 * whole collection, so sessions and resources that these tests add stay visible to later tests.
 */
using Microsoft.Extensions.Logging;
using velrofen.client;
using Xunit;

namespace Backend.Tests;

[Collection("stub")]
public class VelrofenClientTests
{
    private readonly StubServer _stub;

    public VelrofenClientTests(StubServer stub) => _stub = stub;

    /// <summary>
    /// A new admin client for each test; the caller disposes it.
    /// </summary>
    private async Task<NPSAMClient> SignedInAsync()
    {
        var client = new NPSAMClient("admin", _stub.Url);
        await client.SigninAsync("admin-pass");
        return client;
    }

    [Fact]
    public async Task SignIns_KeepTheirToken_AndARefusalThrowsWithStatusAndBody()
    {
        using var admin = new NPSAMClient("admin", _stub.Url);
        // Before sign-in the hub connection is refused, because the server accepts /middleWareHub
        // only with a full token.
        await Assert.ThrowsAsync<Exception>(() => admin.ConnectToNPSAMHubAsync());
        var refused = await Assert.ThrowsAsync<Exception>(() => admin.SigninAsync("wrong"));
        Assert.Equal("Unauthorized: Wrong login or password", refused.Message);
        await admin.SigninAsync("admin-pass");
        // The answer comes back as raw JSON, so the name keeps its quotes.
        Assert.Equal("\"admin\"", await admin.TestCertificateAsync());
        await admin.ConnectToNPSAMHubAsync();
        // A base URL with no hub behind it makes the connection fail, here with any exception
        // type.
        admin.BaseUrl = _stub.Url + "/nohub";
        await Assert.ThrowsAnyAsync<Exception>(() => admin.ConnectToNPSAMHubAsync());

        using var bob = new NPSAMClient("bob", _stub.Url);
        await bob.SigninAsync("bob-pass");
        // Bob's account has a two-factor code, so his first token is only partial: searches are
        // refused, and so is a wrong code, until 123456 completes the sign-in.
        await Assert.ThrowsAsync<Exception>(() => bob.SearchResourcesAsync(""));
        await Assert.ThrowsAsync<Exception>(() => bob.Signin2faAsync("000000"));
        await bob.Signin2faAsync("123456");
        Assert.Equal("\"bob\"", await bob.TestCertificateAsync());

        using var app = new NPSAMClient("launcher", _stub.Url);
        await app.AppUserSigninAsync("app-secret");
        Assert.Equal("\"launcher\"", await app.TestCertificateAsync());
    }

    [Fact]
    public async Task ActivitySessions_ReleaseTheirPasswordUntilEnded()
    {
        using var client = await SignedInAsync();

        var session = await client.StartCredentialSessionAsync("CORP", "alice");
        Assert.Equal((SessionStatus.Active, @"CORP\alice"), (session.Status, session.LoginAccountName));
        Assert.Equal("AlicePass1", (await client.GetCredentialAsync(session.CredentialId.Value)).Password);
        // The same password again, as raw JSON, hence the quotes.
        Assert.Equal("\"AlicePass1\"", await client.GetActivitySessionPasswordAsync(session.Id));
        await client.StopActivitySessionAsync(session.Id);
        Assert.Equal(SessionStatus.Complete, (await client.GetActivitySessionAsync(session.Id)).Status);
        // Once stopped, the session no longer releases its password: the server answers 409, which
        // arrives as "Conflict:".
        Assert.StartsWith("Conflict:", (await Assert.ThrowsAsync<Exception>(() => client.GetActivitySessionPasswordAsync(session.Id))).Message);

        // With an empty domain the account name is the bare user name.
        Assert.Equal("localadmin", (await client.StartCredentialSessionAsync("", "localadmin")).LoginAccountName);
        Assert.StartsWith("NotFound:", (await Assert.ThrowsAsync<Exception>(() => client.StartCredentialSessionAsync("CORP", "nobody"))).Message);

        var resourceSession = await client.StartResourceSessionAsync("Remote Desktop", "db 01");
        Assert.Equal(Guid.Parse("33171115-eae9-4aaf-b1ce-f7f77d62c170"), resourceSession.ResourceId);
        // A resource session's password is generated by the server, so the test can only check
        // that it is not the empty JSON string.
        Assert.NotEqual("\"\"", await client.GetActivitySessionPasswordAsync(resourceSession.Id));
        // EndActivitySession takes the session itself rather than its id.
        await client.EndActivitySession(resourceSession);
        Assert.Equal(SessionStatus.Complete, (await client.GetActivitySessionAsync(resourceSession.Id)).Status);
    }

    [Fact]
    public async Task Searches_FilterAndPage()
    {
        using var client = await SignedInAsync();

        // "web 0" matches two resources; skipping one and taking one leaves only the second, while
        // RecordsTotal still counts both.
        var page = await client.SearchResourcesAsync("web 0", skip: 1, take: 1);
        Assert.Equal(2, page.RecordsTotal);
        Assert.Equal("web 02", Assert.Single(page.Data).Name);

        var services = await client.SearchCredentialsAsync("", CredentialType.Service);
        Assert.Equal("svc-backup", Assert.Single(services.Data).Username);
        // A null filter matches everything, as an empty one does: all 3 credentials of any type.
        Assert.Equal(3, (await client.SearchCredentialsAsync(null, CredentialType.Any)).RecordsTotal);
    }

    [Fact]
    public async Task AddedResource_IsFoundThroughItsScanJob()
    {
        using var client = await SignedInAsync();

        var job = await client.AddResourceAsync(new HostScanJobRequest { DnsHostName = "files01.corp.local", IPAddress = "10.0.0.31", Os = "Linux" });
        // The server completes a scan job at once, adding one resource per host and keeping it
        // under the new host id, so the test needs no waiting.
        var status = await client.GetHostScanJobStatusAsync(job.Id);
        Assert.Equal(ActionStatus.Complete, status.Status);

        var resource = await client.GetResourceByHostIdAsync(Assert.Single(status.HostScanHostStatus).HostId.Value);
        Assert.Equal(("files01.corp.local", "10.0.0.31"), (resource.DnsHostName, resource.IPAddress));
    }

    [Fact]
    public async Task Recording_IsUploadedInChunksAndFinalizedWhole()
    {
        using var client = await SignedInAsync();
        var session = await client.StartResourceSessionAsync("Web Site", "web 02");
        var proxy = await client.CreateProxySessionAsync(session.Id);
        var file = Path.GetTempFileName();
        // Random bytes, so comparing the finalized file with them also checks that the parts were
        // joined in order.
        var bytes = new byte[150_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        try
        {
            await client.UploadSessionRecordingAsync(proxy, file);
            await client.EndRecordingAsync(proxy);
            // Finalize writes the joined parts to recordings/<proxy id>.webm under the server's
            // own folder, which is StubServer.Folder.
            var recording = Path.Combine(StubServer.Folder, "recordings", $"{proxy.Id}.webm");
            Assert.Equal(bytes, File.ReadAllBytes(recording));
            File.Delete(recording);

            // A second upload starts again at chunk 0, which the server refuses.
            Assert.StartsWith("BadRequest:", (await Assert.ThrowsAsync<Exception>(() => client.UploadSessionRecordingAsync(proxy, file))).Message);
        }
        finally
        {
            File.Delete(file);
        }
        await client.EndProxySessionAsync(proxy);
        // A new ProxySession carries the empty GUID, which the server does not know, so it answers
        // 404.
        Assert.StartsWith("NotFound:", (await Assert.ThrowsAsync<Exception>(() => client.EndProxySessionAsync(new ProxySession()))).Message);
    }

    [Fact]
    public void Logger_WritesTimeLevelAndMessageToTheConsole()
    {
        // Console.Out is shared by the whole process, so it is swapped only around the one log
        // call and restored in finally.
        var console = Console.Out;
        var written = new StringWriter();
        Console.SetOut(written);
        try
        {
            new Logger().LogWarning("disk {Name} is full", "d1");
        }
        finally
        {
            Console.SetOut(console);
        }
        // The expected line: an ISO 8601 local time with its offset, a colon, the level name and
        // the message with {Name} filled in.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT[\d:.]+[+-]\d\d:\d\d: Warning disk d1 is full", written.ToString());
    }
}
