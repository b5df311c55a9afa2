/*
 * End-to-end tests of launch_worker. Most of them start the built program against the shared
 * access_server with a LoginSite as the target, and judge it by what the site received and what
 * the program logged. Where a browser opens, the test ends the run by closing the browser or by
 * Ctrl+C. One test reads the argument parsing in-process, and another calls NPSClientWrapper
 * directly through dependency injection. Tests that name a token, session or credential rely on
 * records in the server's data.json, and one searches the server's own log for the session that
 * the worker ended.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using launch_worker;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using velrofen.client;
using Xunit;

namespace Backend.Tests;

[Collection("stub")]
public class LaunchWorkerTests
{
    /// <summary>
    /// IDs of records in the server's data.json: Alice's credential and an activity session whose
    /// account is CORP\alice.
    /// </summary>
    private const string AliceCredentialId = "55395387-aec4-4b6f-b1e2-a652da19c589";
    private const string AliceSessionId = "c1e5b8f5-a5f5-411d-93e5-213f908a8c4c";
    private readonly StubServer _stub;

    public LaunchWorkerTests(StubServer stub) => _stub = stub;

    /// <summary>
    /// A new dictionary each time, since WorkerRun writes its own settings into the one it gets.
    /// </summary>
    private static Dictionary<string, string> NoSettings() => new();

    [Fact]
    public void CommandLineArgs_AreReadAsTheWorkerReadsThem()
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(CommandLineArgs.GetDictionaryFromArguments(
                new[] { "http://site/", "USEDOMAIN", @"CORP\alice", "s3cret", "extra", "noPassword" }))
            .Build();

        Assert.Equal("http://site/", config["CommandLine:url"]);
        Assert.Equal(@"CORP\alice", config["CommandLine:username"]);
        Assert.Equal("s3cret", config["CommandLine:password"]);
        Assert.Equal("extra", config["CommandLine:3"]);
        Assert.True(config.GetValue<bool>("CommandLine:UseDomain"));
        Assert.True(config.GetValue<bool>("CommandLine:NoPassword"));
    }

    [Fact]
    public void NoArguments_LogsTheUsageAndExitsWithoutABrowser()
    {
        using var run = new WorkerRun(_stub, NoSettings());

        // With no arguments the program exits on its own after logging its usage, before any login
        // is attempted.
        Assert.True(run.WaitForExit(), run.Output);
        Assert.Contains("USAGE: launch_website url usernameOrToken passwordOrSessionId", run.Output);
        Assert.DoesNotContain("Logging in with", run.Output);
    }

    [Fact]
    public void UrlOnly_OpensAPageWithNoFormAndLeavesIt()
    {
        using var site = new LoginSite();
        using var run = new WorkerRun(_stub, NoSettings(), site.Url);

        // The page at / has no form, so the worker logs that and leaves the browser open; this run
        // ends only when the browser is closed.
        Assert.True(Paths.WaitUntil(() => run.Output.Contains("No forms found")), run.Output);
        Assert.Contains(site.Requests, r => r.StartsWith("GET / "));
        run.CloseBrowser();
        Assert.Contains("User closed browser", run.Output);

        // A second run is ended by Ctrl+C instead, which logs a different line.
        using var interrupted = new WorkerRun(_stub, NoSettings(), site.Url);
        Assert.True(Paths.WaitUntil(() => interrupted.Output.Contains("No forms found")), interrupted.Output);
        interrupted.Interrupt();
        Assert.Contains("Session stopped for url", interrupted.Output);
    }

    [Fact]
    public void UserAndPassword_FillAndSubmitTheLoginForm()
    {
        using var site = new LoginSite();
        using var run = new WorkerRun(_stub, NoSettings(), site.Url + "login", "alice", "s3cret");

        var posted = site.Posted();
        // Without useDomain the whole name goes into the user field and the domain field stays
        // empty; the form is posted because a password was given.
        Assert.Equal(("alice", "s3cret", ""), (posted["user"], posted["password"], posted["domain"]));
        run.CloseBrowser();
    }

    [Fact]
    public void UseDomain_TypesTheDomainAndTheUserApart()
    {
        using var site = new LoginSite();
        using var run = new WorkerRun(_stub, NoSettings(), site.Url + "login", @"CORP\alice", "s3cret", "useDomain");

        var posted = site.Posted();
        Assert.Equal(("CORP", "alice", "s3cret"), (posted["domain"], posted["user"], posted["password"]));
        run.CloseBrowser();

        using var noDomainSite = new LoginSite();
        // With no backslash in the name, useDomain leaves the domain empty and types the name as
        // given.
        using var noDomain = new WorkerRun(_stub, NoSettings(), noDomainSite.Url + "login", "alice", "s3cret", "useDomain");
        posted = noDomainSite.Posted();
        Assert.Equal(("", "alice", "s3cret"), (posted["domain"], posted["user"], posted["password"]));
        noDomain.CloseBrowser();
    }

    [Fact]
    public void NoPassword_TypesTheUserAndPostsNothing()
    {
        using var site = new LoginSite();
        // noPassword is taken as a flag, not as the password, so only the user is typed and the
        // form is not submitted.
        using var run = new WorkerRun(_stub, NoSettings(), site.Url + "login", "alice", "noPassword");

        // Each keystroke fetches /typed? with the text so far; the trailing space in the match
        // waits for the full "alice" rather than "a" or "al". The pause that follows gives a
        // submit time to show up.
        Assert.True(Paths.WaitUntil(() => site.Requests.Any(r => r.StartsWith("GET /typed?alice "))), run.Output);
        Thread.Sleep(1500);
        Assert.DoesNotContain(site.Requests, r => r.StartsWith("POST"));
        run.CloseBrowser();
    }

    [Fact]
    public void TokenAndSessionId_SignInAsTheSessionsAccount_ThroughTheNextUrlWhenTheFirstAnswersNothing()
    {
        using var site = new LoginSite();
        // The first server URL is a free port with nothing listening, so the sign-in succeeds only
        // if the worker moves on to the second URL.
        var settings = new Dictionary<string, string>
        {
            ["NPSUrl__0"] = $"http://127.0.0.1:{Paths.FreePort()}",
            ["NPSUrl__1"] = _stub.Url
        };
        using var run = new WorkerRun(_stub, settings, site.Url + "login", "51b16dd3-e225-4931-90d7-449bac40d9f3", AliceSessionId);

        var posted = site.Posted();
        Assert.Equal((@"CORP\alice", "AlicePass1"), (posted["user"], posted["password"]));
        run.CloseBrowser();
    }

    [Fact]
    public void UnknownToken_IsLoggedAsAnErrorAndNoBrowserOpens()
    {
        using var site = new LoginSite();
        // A random token that the server does not know: the program must log an error and exit
        // before any page is requested.
        using var run = new WorkerRun(_stub, NoSettings(), site.Url + "login", Guid.NewGuid().ToString(), AliceSessionId);

        Assert.True(run.WaitForExit(), run.Output);
        Assert.Contains("ERR] Unable to connect", run.Output);
        Assert.DoesNotContain("Logging in with", run.Output);
        Assert.Empty(site.Requests);
    }

    [Fact]
    public async Task CredentialSession_SignsInWithItsPassword_AndEndsItWhenTheBrowserCloses()
    {
        // A throwaway self-signed certificate, exported as a password-protected PFX for the
        // AppCert setting and deleted in the finally below.
        var certificate = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pfx");
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=launcher", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var selfSigned = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            File.WriteAllBytes(certificate, selfSigned.Export(X509ContentType.Pkcs12, "cert-pass"));
        }
        using var site = new LoginSite();
        var settings = new Dictionary<string, string>
        {
            ["AppUser"] = "launcher", ["AppSecret"] = "app-secret", ["AppCert"] = certificate, ["AppCertSecret"] = "cert-pass"
        };
        // Every test in the collection writes to the server's log, so only the part written after
        // this point is searched.
        var stubOutputBefore = _stub.Output.Length;
        try
        {
            using var run = new WorkerRun(_stub, settings, site.Url + "login", @"CORP\alice");

            var posted = site.Posted();
            Assert.Equal((@"CORP\alice", "AlicePass1"), (posted["user"], posted["password"]));
            run.CloseBrowser();
        }
        finally
        {
            File.Delete(certificate);
        }

        // The server's request log must show a DELETE of an activity session; the captured id is
        // then checked as ended and as Alice's credential session.
        var ended = Regex.Match(_stub.Output[stubOutputBefore..], @"DELETE http://\S+/api/v1/ActivitySession/([0-9a-f-]{36})");
        Assert.True(ended.Success, _stub.Output);
        using var client = new NPSAMClient("admin", _stub.Url);
        await client.SigninAsync("admin-pass");
        var session = await client.GetActivitySessionAsync(Guid.Parse(ended.Groups[1].Value));
        Assert.Equal((SessionStatus.Complete, Guid.Parse(AliceCredentialId)), (session.Status, session.CredentialId.Value));
    }

    [Fact]
    public async Task NPSClientWrapper_GetCredentialPasswordAsync_ReturnsThePassword()
    {
        // The wrapper is built through the host's dependency injection, so any services its
        // constructor asks for are supplied.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddTransient<INPSClientWrapper, NPSClientWrapper>();
        var wrapper = builder.Build().Services.GetRequiredService<INPSClientWrapper>();
        var urls = new List<string> { _stub.Url };

        // The GUID is exchanged for a JWT at the listed server, and the JWT then releases Alice's
        // password by credential id.
        var jwt = await wrapper.GetJwtAsync(urls, Guid.Parse("5a32bb4f-ce8f-42ff-9fc6-332ce974fb1f"), CancellationToken.None);

        Assert.Equal("AlicePass1", await wrapper.GetCredentialPasswordAsync(urls, jwt, Guid.Parse(AliceCredentialId)));
    }
}
