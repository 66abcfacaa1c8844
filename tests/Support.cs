/*
 * Test support for running the built launcher against a local feed. FeedServer answers HTTP on a
 * loopback port from its Files map, counts hits per path and lets a Custom hook take over any
 * request. Launcher copies the build into a fresh folder, starts it under mono with a private HOME
 * and queues its standard-output lines; WaitFor consumes that queue while Send writes to standard
 * input. TestVector fills a FeedServer with a fixed manifest, signature and payload. The assembly
 * attribute makes tests run one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldeto.Tests;

static class Temp
{
    public static string Dir(string prefix = "dvtest-")
    {
        // GUID format "N" is 32 hex digits without hyphens, so every call makes a new, empty
        // directory.
        var d = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

/// Serves files on 127.0.0.1 and counts the requests for each path.
sealed class FeedServer : IDisposable
{
    readonly HttpListener _listener = new();
    public readonly string Url;
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public readonly ConcurrentDictionary<string, int> Hits = new();
    /// Answers a request itself when it returns true: (path, hit number, response).
    public Func<string, int, HttpListenerResponse, bool>? Custom;

    public FeedServer()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once getting a context throws, as when Dispose stops the listener, the accept
                // loop ends.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Each request runs on its own task, so a slow Custom handler does not hold up
                // accepting.
                _ = Task.Run(() => Serve(ctx));
            }
        });
    }

    void Serve(HttpListenerContext ctx)
    {
        // Keys have no leading slash, e.g. "/client/game.dat" becomes "client/game.dat"; the query
        // string is not part of AbsolutePath.
        var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        // Counted before Custom runs, so the handler sees 1 on a path's first request and 2 on its
        // second; 404s count too.
        int hit = Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
        var resp = ctx.Response;
        try
        {
            // True means the handler wrote the response itself; finally still closes it.
            if (Custom?.Invoke(path, hit, resp) == true) return;
            if (!Files.TryGetValue(path, out var body)) { resp.StatusCode = 404; return; }
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }
        catch { }
        finally { try { resp.Close(); } catch { } }
    }

    /// <summary>
    /// Returns 0 for a path never requested.
    /// </summary>
    public int HitsOf(string path) => Hits.TryGetValue(path, out var n) ? n : 0;

    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}

/// DraneVex.exe as the README starts it under Mono: a copy of the built launcher folder, its own
/// HOME, scripts read from standard output and web messages written to standard input.
sealed class Launcher : IDisposable
{
    /// <summary>
    /// Four ".." steps climb from the test output folder (root/tests/bin/Debug/tfm/) to the
    /// repository root; the parent folder's name ("Debug") selects the matching src/bin
    /// configuration.
    /// </summary>
    static readonly string AppDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48"));

    /// <summary>
    /// The HOME prefix contains an apostrophe, so every path the launcher builds under HOME
    /// contains one.
    /// </summary>
    public readonly string Dir = Temp.Dir(), Home = Temp.Dir("dvtest-o'brien-");
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();
    public readonly List<string> Seen = new();

    public Launcher(Action<string>? setup = null, string args = "")
    {
        // Only top-level files are copied; setup runs afterwards, so it can add or replace files
        // before the process starts.
        foreach (var f in Directory.GetFiles(AppDir)) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
        setup?.Invoke(Dir);
        var psi = new ProcessStartInfo("mono", "DraneVex.exe " + args)
        {
            WorkingDirectory = Dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        _process = Process.Start(psi)!;
        // A null Data marks end of output and is not queued.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string DataDir => Path.Combine(Home, ".local", "share", "AldetoOnline");
    public string DebugLog => File.ReadAllText(Path.Combine(DataDir, "launcher_debug.log"));

    /// The next script line that contains text; earlier lines are kept in Seen.
    public string WaitFor(string text, int seconds = 90)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // One deadline covers the whole wait; the remaining time is clamped at 0, so TryTake
        // returns at once when it has passed. Lines are consumed: after x, a, b, WaitFor("a")
        // takes x and a and leaves b queued.
        while (_lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
        {
            Seen.Add(line);
            if (line.Contains(text)) return line;
        }
        throw new Xunit.Sdk.XunitException($"no script with '{text}'; seen:\n" + string.Join("\n", Seen));
    }

    public void Send(string json)
    {
        _process.StandardInput.WriteLine(json);
        // Flushing sends the message to the process now rather than when the buffer fills.
        _process.StandardInput.Flush();
    }

    public int WaitForExit()
    {
        // Fails the test if the process is still running after 60 seconds.
        Assert.True(_process.WaitForExit(60000));
        return _process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(); } catch { }
        _process.Dispose();
    }
}

/// Made once with a P-256 key of the tests' own (not the launcher's): a version-2 manifest listing
/// game.dat ("hello"), and its DER signature.
static class TestVector
{
    public const string SpkiB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmJrm2x4n52tbZFr831wCi4P6o8vEMRRsDpzs5AigbYBjcqK4xirxa5NReFvLO0t1XtELRy7xjFSCQW5ARRb+Sg==";
    public const string SigB64 = "MEUCIHiowSITfsj9mPZhsi+j4AwJINAByn0WTLLXV2ZrHHLKAiEAhjU8ffeUgUV30kufpxiPuNBgmJ51XpJcbPGlVVwiE9I=";
    /// <summary>
    /// A header line, a release line, then entries as path|size|hex digest; size 5 matches
    /// GameDat's five bytes.
    /// </summary>
    public static readonly byte[] Manifest = Encoding.UTF8.GetBytes(
        "ALDETO-MANIFEST-2\nrel 5\ngame.dat|5|2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824\n");
    public static readonly byte[] GameDat = Encoding.UTF8.GetBytes("hello");

    /// A feed at the server signed with the tests' key, which the launcher must refuse.
    public static void Serve(FeedServer server)
    {
        foreach (var name in new[] { "manifest", "manifest-l" })
        {
            server.Files[name + ".bin"] = Manifest;
            // Both manifest names get the same bytes, and the signature is served as Base64 text.
            server.Files[name + ".sig"] = Encoding.ASCII.GetBytes(SigB64);
        }
        server.Files["client/game.dat"] = GameDat;
        server.Files["launcher/game.dat"] = GameDat;
    }
}
