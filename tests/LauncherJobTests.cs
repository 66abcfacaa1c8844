/*
 * Runs the launcher end to end as a separate process in each test. A config callback writes the
 * launcher's URL files, and a local FeedServer acts as the update and news host. Each test drives
 * the launcher by waiting for the window scripts it emits and by sending JSON window messages. The
 * assertions then check the text of those scripts, how often each path was requested, the debug
 * log and launcher.log.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

namespace Aldeto.Tests;

/// One test a job, through DraneVex.exe as the README starts it here.
public class LauncherJobTests
{
    /// <summary>
    /// Writes update.url with the server URL and a trailing newline, and writes news.url pointing
    /// at the server's news.json unless another URL is given.
    /// </summary>
    static Action<string> Config(FeedServer server, string? news = null) => dir =>
    {
        File.WriteAllText(Path.Combine(dir, "update.url"), server.Url + "\n");
        File.WriteAllText(Path.Combine(dir, "news.url"), news ?? server.Url + "news.json");
    };

    [Fact]
    public void Start_RunsThePipelineOfflineToItsEndAndBlocksOnTheMissingManifest()
    {
        using var server = new FeedServer();
        using var app = new Launcher(Config(server));
        app.WaitFor("window.__setLinks");
        app.WaitFor("window.__phase('Checking for updates')");
        app.WaitFor("Offline mode: using local files");
        // No files are served in this test, so launcher.log must record the 404, and the launcher
        // ends up blocking on the missing launcher manifest.
        app.WaitFor("window.__block(\"The launcher integrity manifest or its signature is missing");
        app.WaitFor("window.__news([])");
        app.WaitFor("window.__ready()");
        Assert.Equal(1, server.HitsOf("manifest-l.bin"));
        Assert.Equal(1, server.HitsOf("manifest.bin"));
        var log = app.DebugLog;
        Assert.Contains("PIPELINE: desktop shortcut created=", log);
        Assert.Contains("integrity check result Ok=False Message=The integrity manifest or its signature is missing", log);
        Assert.Contains("404", File.ReadAllText(Path.Combine(app.Dir, "launcher.log")));
    }

    [Fact]
    public void News_ShowsTheServedItemsAndBuild()
    {
        using var server = new FeedServer();
        server.Files["news.json"] = System.Text.Encoding.UTF8.GetBytes(
            "{\"version\":\"1.4\",\"build\":\"b77\",\"items\":[{\"category\":\"Event\",\"title\":\"Double \\\"XP\\\"\",\"body\":\"All\\r\\nweekend\",\"url\":\"https://game.example/xp\"}]}");
        using var app = new Launcher(Config(server));
        var news = app.WaitFor("window.__news(");
        // The item comes back with category renamed to cat, its keys in the order title, cat,
        // body, url, and the escaped quotes and CRLF kept as JSON escapes.
        Assert.Equal("window.__news([{\"title\":\"Double \\\"XP\\\"\",\"cat\":\"Event\",\"body\":\"All\\r\\nweekend\",\"url\":\"https://game.example/xp\"}]);", news);
        Assert.StartsWith("window.__build(\"1.4\",\"b77\",", app.WaitFor("window.__build("));
    }

    [Fact]
    public void Update_RefusesAFeedWhoseSignatureDoesNotVerify()
    {
        using var server = new FeedServer();
        TestVector.Serve(server);
        using var app = new Launcher(Config(server));
        app.WaitFor("Offline mode: using local files");
        app.WaitFor("window.__ready()");
        // TestVector's manifest is signed with the tests' key rather than the embedded one, so the
        // feed is refused before any file is downloaded: the client folder stays empty and no
        // manifest is saved.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app.DataDir, "client")));
        Assert.False(File.Exists(Path.Combine(app.DataDir, "manifest.bin")));
        Assert.Equal(0, server.HitsOf("client/game.dat") + server.HitsOf("launcher/game.dat"));
        Assert.Contains("signature is NOT valid", app.DebugLog);
    }

    [Fact]
    public void Play_ChecksTheChosenClientAndIsBlockedByIntegrity()
    {
        using var server = new FeedServer();
        using var app = new Launcher(Config(server));
        app.WaitFor("window.__ready()");
        app.WaitFor("window.__setClients");
        app.Send("{\"a\":\"select\",\"client\":\"dx\"}");
        // Selecting and playing dx with no installed manifest starts verification, which then
        // blocks on the missing manifest.
        app.Send("{\"a\":\"play\",\"client\":\"dx\"}");
        app.WaitFor("window.__phase('Verifying security')");
        app.WaitFor("window.__block(\"The integrity manifest or its signature is missing. Reinstall the client.\")");
        Assert.Contains("starting security verification for play (client=dx dev=False)", app.DebugLog);
    }

    [Fact]
    public void PlayTestMode_LaunchesAfterThePipelineWithoutAClick()
    {
        using var server = new FeedServer();
        // With --play, the launcher starts the game on its own once the pipeline is done.
        using var app = new Launcher(Config(server), "--play");
        app.WaitFor("window.__phase('Verifying security')");
        app.WaitFor("window.__block(\"The integrity manifest or its signature is missing");
        Assert.Contains("PIPELINE: auto-play (test mode)", app.DebugLog);
    }

    [Fact]
    public void AntiBot_ARunningListedToolBlocksTheStart()
    {
        var dir = Temp.Dir();
        var tool = Path.Combine(dir, "cheatengine");
        // A copy of /bin/sleep named cheatengine gives a running process with a listed tool's
        // name; it sleeps 120 seconds so that it is alive while the launcher scans, and the
        // finally block kills it.
        File.Copy("/bin/sleep", tool);
        Process.Start("chmod", "+x " + tool)!.WaitForExit();
        using var bot = Process.Start(tool, "120")!;
        try
        {
            using var server = new FeedServer();
            using var app = new Launcher(Config(server));
            app.WaitFor("window.__block(\"Disallowed software detected (anti-bot).\")");
            Assert.Equal("window.__log(\"cheatengine (cheatengine)\",true);", app.WaitFor("window.__log(\"cheatengine"));
        }
        finally { bot.Kill(); }
    }

    [Fact]
    public void WindowMessages_OptionsPauseRetryAndCloseReachTheLauncher()
    {
        using var server = new FeedServer();
        using var app = new Launcher(Config(server));
        app.WaitFor("window.__ready()");
        app.WaitFor("window.__setClients");
        app.Send("{\"a\":\"options\"}");
        // The home folder holds an apostrophe: the text must still arrive as one JSON string argument.
        var dialog = app.WaitFor("window.__dialog('Options',");
        Assert.EndsWith(");", dialog);
        // The prefix window.__dialog('Options', is 26 characters and the closing ); is 2, so
        // Substring(26, Length - 28) leaves only the JSON string argument.
        var text = System.Text.Json.JsonSerializer.Deserialize<string>(dialog.Substring(26, dialog.Length - 28));
        Assert.EndsWith("\n\nClient path: " + Path.Combine(app.DataDir, "client"), text);
        app.Send("{\"a\":\"pause\"}");
        app.Send("{\"a\":\"retry\"}");
        app.WaitFor("window.__log('Retrying - checking for updates')");
        app.WaitFor("window.__phase('Checking for updates')");
        app.WaitFor("window.__ready()");
        // The retry runs the update check a second time, which makes two manifest.bin requests in
        // all.
        Assert.Equal(2, server.HitsOf("manifest.bin"));
        Assert.Contains("DOWNLOAD: paused", app.DebugLog);
        app.Send("{\"a\":\"close\"}");
        Assert.Equal(0, app.WaitForExit());
    }

    [Fact]
    public void ConfigFiles_LinksOverrideByLineAndOnlySecureUrlsAreUsed()
    {
        using var server = new FeedServer();
        using var app = new Launcher(dir =>
        {
            // Only the third line holds a URL: the web link keeps its default and the insta link
            // takes the new value.
            File.WriteAllText(Path.Combine(dir, "links.cfg"), "\n\nhttps://insta.example/aldeto\n");
            File.WriteAllLines(Path.Combine(dir, "update.url"),
                new[] { "http://update.example.com/", "ftp://127.0.0.1/", "  " + server.Url + "  " });
            File.WriteAllText(Path.Combine(dir, "news.url"), "http://news.example.com/news.json");
        });
        var links = app.WaitFor("window.__setLinks");
        Assert.Contains("\"web\":\"https://game.example\"", links);
        Assert.Contains("\"insta\":\"https://insta.example/aldeto\"", links);
        app.WaitFor("window.__ready()");
        var log = app.DebugLog;
        Assert.Contains("PIPELINE: starting update check (urls=1)", log);
        Assert.Contains("PIPELINE: trying update url=" + server.Url + "\n", log);
        Assert.Contains("PIPELINE: fetching news from https://update.game.example/news.json", log);
    }

    [Fact]
    public void SelfTest_ExitCodeTellsWhetherTheEmbeddedKeyImports()
    {
        bool ecdsa;
        // If ECDsa.Create throws NotImplementedException here, the self-test is expected to exit
        // with 1, and otherwise with 0.
        try { using (ECDsa.Create()) ecdsa = true; } catch (NotImplementedException) { ecdsa = false; }
        using var app = new Launcher(null, "--self-test");
        Assert.Equal(ecdsa ? 0 : 1, app.WaitForExit());
    }
}
