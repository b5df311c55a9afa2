/*
 * Shared plumbing for the end-to-end tests. Paths finds each project's build output from the
 * test's own bin folder, picks free ports and polls conditions. Run starts a program with its
 * standard output and error merged into one buffer. StubServer runs the access_server build once
 * for the "stub" collection and waits until it listens, and WorkerRun starts launch_worker against
 * it in headless Chrome, stops it by a Linux signal and checks through /proc that its whole
 * process tree ends. LoginSite is the target web site and records every request, so tests can read
 * what the browser sent.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

public static class Paths
{
    // The tests run from tests/bin/<Configuration>/<framework>/, and every project builds alike.
    private static readonly DirectoryInfo Bin = new(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Bin is the framework folder, so four parents up is the repository root:
    /// /repo/tests/bin/Debug/net8.0 climbs to Debug, bin, tests and then /repo.
    /// </summary>
    public static readonly string Root = Bin.Parent!.Parent!.Parent!.Parent!.FullName;

    /// <summary>
    /// Reuses the test's own configuration and framework names: with tests in bin/Debug/net8.0,
    /// Output("stubs/access_server") gives /repo/stubs/access_server/bin/Debug/net8.0.
    /// </summary>
    public static string Output(string project) => Path.Combine(Root, project, "bin", Bin.Parent!.Name, Bin.Name);

    /// <summary>
    /// Port 0 lets the system pick an unused loopback port; the listener is stopped again so the
    /// caller can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Checks the condition, then sleeps 200 ms between tries; it returns false only after a failed
    /// check past the deadline, so with the default 30 seconds a condition that turns true at 29.9
    /// s still passes.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(200);
        }
        return true;
    }
}

/// <summary>A started program whose output is kept; ended by its own process id.</summary>
public class Run : IDisposable
{
    private readonly StringBuilder _output = new();
    public readonly Process Process = new();

    /// <summary>
    /// Each argument goes through ArgumentList, so a value such as CORP\alice or one with spaces
    /// arrives as one argument without quoting; the given variables are set on top of the inherited
    /// environment.
    /// </summary>
    public Run(string executable, IDictionary<string, string> environment, params string[] args)
    {
        Process.StartInfo = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) Process.StartInfo.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) Process.StartInfo.Environment[key] = value;
        // The handlers run on other threads, so both streams append under the same lock that
        // Output reads with; the null Data that ends a stream adds a blank line.
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public bool WaitForExit(int seconds = 30)
    {
        if (!Process.WaitForExit(seconds * 1000)) return false;
        Process.WaitForExit(); // and for the rest of its output
        return true;
    }

    public virtual void Dispose()
    {
        // Kill(true) ends the process together with its descendants.
        if (!Process.HasExited) Process.Kill(true);
        Process.Dispose();
    }
}

public class StubServer : Run
{
    /// <summary>
    /// Static, so the port and folder are fixed once per test process; the collection fixture below
    /// creates the single instance that uses them.
    /// </summary>
    public static readonly int Port = Paths.FreePort();
    public static readonly string Folder = Paths.Output("stubs/access_server");
    public string Url => $"http://127.0.0.1:{Port}";

    public StubServer() : base(Path.Combine(Folder, "access_server"), new Dictionary<string, string>(), "--urls", $"http://127.0.0.1:{Port}")
    {
        // Blocks until the server's startup log says "Now listening", and fails with the log so
        // far after 30 seconds.
        Assert.True(Paths.WaitUntil(() => Output.Contains("Now listening")), Output);
    }
}

/// <summary>
/// xUnit builds one StubServer for all test classes marked [Collection("stub")] and disposes it
/// after the last, so LaunchWorkerTests and VelrofenClientTests share one server and every change
/// either makes to its in-memory data.
/// </summary>
[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubServer>
{
}

/// <summary>launch_worker started as the README says, in headless Chromium.</summary>
public class WorkerRun : Run
{
    /// <summary>
    /// Sends POSIX signals by process id; together with the /proc reads below this ties WorkerRun
    /// to Linux.
    /// </summary>
    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    public WorkerRun(StubServer stub, IDictionary<string, string> settings, params string[] args)
        : base(Path.Combine(Paths.Output("001_launchworker/src"), "launch_worker"), WithChrome(stub, settings), args)
    {
    }

    /// <summary>
    /// Writes into the caller's dictionary and returns it, so each run needs a fresh one. In .NET
    /// configuration read from the environment a double underscore stands for ':', so
    /// ChromeOptions__CommandLineArgs__0 is ChromeOptions:CommandLineArgs:0. NPSUrl is set to the
    /// server only when the caller has no NPSUrl key.
    /// </summary>
    private static IDictionary<string, string> WithChrome(StubServer stub, IDictionary<string, string> settings)
    {
        settings.TryAdd("NPSUrl", stub.Url);
        settings["ChromeOptions__CommandLineArgs__0"] = "--headless=new";
        settings["ChromeOptions__CommandLineArgs__1"] = "--no-sandbox";
        return settings;
    }

    /// <summary>
    /// Keeps the numeric /proc entries whose parent id is the given one. The stat line is "pid
    /// (name) state ppid ...", and the name may hold spaces or ')' itself, so it is cut after the
    /// last ')' and the space after it: "812 (chrome) S 790 ..." leaves "S 790 ...", whose second
    /// field, 790, is the parent. A process that ends between listing and reading throws
    /// IOException and is skipped.
    /// </summary>
    private static IEnumerable<int> Children(int parent) =>
        Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Select(int.Parse)
            .Where(pid =>
            {
                try
                {
                    var stat = File.ReadAllText($"/proc/{pid}/stat");
                    return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]) == parent;
                }
                catch (IOException) { return false; }
            });

    /// <summary>
    /// The process itself first, then its descendants depth first.
    /// </summary>
    private static IEnumerable<int> Family(int pid) => Children(pid).SelectMany(Family).Prepend(pid);

    /// <summary>Stops the program as Ctrl+C would, and waits for it and its browser to end.</summary>
    public void Interrupt() => Signal(Process.Id, 2, "on Ctrl+C");

    /// <summary>Closes the browser as a user would: ends the Chrome that the program's chromedriver started.</summary>
    public void CloseBrowser() => Signal(Children(Process.Id).SelectMany(Children).First(), 15, "after the browser closed");

    private void Signal(int pid, int signal, string when)
    {
        // The tree is read before the signal, since ended processes leave /proc and could no
        // longer be found; afterwards each of them must be gone within 30 seconds.
        var processes = Family(pid).ToList();
        // 2 is SIGINT, as Ctrl+C sends, and 15 is SIGTERM; only this one process is signalled, and
        // the rest of the tree must end on its own.
        kill(pid, signal);
        Assert.True(WaitForExit(), $"launch_worker did not exit {when}\n" + Output);
        Assert.True(Paths.WaitUntil(() => processes.All(p => !Directory.Exists($"/proc/{p}"))), "Chrome is still running");
    }
}

/// <summary>A local web site with a login form at /login (posting to itself) and a page with no form at /.</summary>
public class LoginSite : IDisposable
{
    /// <summary>
    /// The user input has no type, and the domain input is told apart only by its name. Each
    /// keystroke in the user field fetches /typed? with the value so far, so a test can see typing
    /// even when nothing is submitted.
    /// </summary>
    private const string Form = "<form method=post action=/login><input name=domain><input name=user oninput=\"fetch('/typed?'+this.value)\">"
                              + "<input type=password name=password><button>Sign in</button></form>";
    private readonly HttpListener _listener = new();
    public readonly ConcurrentQueue<string> Requests = new();
    public readonly string Url = $"http://localhost:{Paths.FreePort()}/";

    public LoginSite()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs unawaited for the site's lifetime; Dispose closes the listener,
        // GetContextAsync then throws and the loop returns.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            // Logged as method, raw URL and body, e.g. "POST /login
            // domain=CORP&user=alice&password=s3cret"; Posted takes the body as the text after the
            // second space.
            Requests.Enqueue($"{context.Request.HttpMethod} {context.Request.RawUrl} {await reader.ReadToEndAsync()}");
            // Only exactly /login serves the form; / and every /typed? request get the page
            // without one.
            var page = Encoding.UTF8.GetBytes(context.Request.RawUrl == "/login" ? Form : "<p>No form here</p>");
            context.Response.ContentType = "text/html";
            await context.Response.OutputStream.WriteAsync(page);
            context.Response.Close();
        }
    }

    /// <summary>The fields of the first form posted to /login.</summary>
    public System.Collections.Specialized.NameValueCollection Posted()
    {
        Assert.True(Paths.WaitUntil(() => Requests.Any(r => r.StartsWith("POST /login"))), "Nothing was posted");
        // The form posts URL-encoded fields, which ParseQueryString decodes; an empty field gives
        // "" rather than null, as the tests assert for domain.
        return System.Web.HttpUtility.ParseQueryString(Requests.First(r => r.StartsWith("POST /login")).Split(' ', 3)[2]);
    }

    public void Dispose() => _listener.Close();
}
