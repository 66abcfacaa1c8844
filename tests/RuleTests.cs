/*
 * Unit tests for the pieces the launcher jobs rely on: manifest parsing, signature checks, the
 * integrity verifier, the HTTP size limits, retries and pause, the updater's early refusals, the
 * file watchdog and the news reader. Most tests run against a local FeedServer or a fresh folder
 * from Temp.Dir. TestVector supplies a manifest and a signature made with the tests' own key.
 */
using System.Text;
using Xunit;

namespace Aldeto.Tests;

/// The rules the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// A 64-digit lower-case hex string that has the shape of a SHA-256 value, for use in manifest
    /// lines.
    /// </summary>
    const string H = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824";
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void ParseManifest_ReadsBothHeadersAndTheCounter()
    {
        // A version 1 manifest with CRLF line endings and a blank line before its entries; the
        // counter comes back as 0.
        var v1 = Integrity.ParseManifest(B($"ALDETO-MANIFEST-1\r\n\r\nbin/A.dll|5|{H}\r\ngame.dat|0|{H.ToUpperInvariant()}\r\n"), out var c1);
        Assert.Equal(2, v1!.Count);
        Assert.Equal(0UL, c1);
        // The entry written as bin/A.dll is found under bin/a.dll.
        Assert.Equal((5L, H), v1["bin/a.dll"]);
        Assert.NotNull(Integrity.ParseManifest(TestVector.Manifest, out var c2));
        Assert.Equal(5UL, c2);
    }

    /// <summary>
    /// Each of these inputs must make the whole result null: an unknown header, no header, no
    /// entries, a version 2 manifest without a rel line, with rel 0 or with no entries, a bad size,
    /// a missing, short or non-hex hash, an absolute path, a . or .. segment, a backslash, an empty
    /// segment, and two names that differ only in case.
    /// </summary>
    [Theory]
    [InlineData("ALDETO-MANIFEST-3\ngame.dat|5|" + H)]
    [InlineData("game.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\n")]
    [InlineData("ALDETO-MANIFEST-2\ngame.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-2\nrel 0\ngame.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-2\nrel 1")]
    [InlineData("ALDETO-MANIFEST-1\ngame.dat|-1|" + H)]
    [InlineData("ALDETO-MANIFEST-1\ngame.dat|five|" + H)]
    [InlineData("ALDETO-MANIFEST-1\ngame.dat|5")]
    [InlineData("ALDETO-MANIFEST-1\ngame.dat|5|abc")]
    [InlineData("ALDETO-MANIFEST-1\ngame.dat|5|" + "zz" + "24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824")]
    [InlineData("ALDETO-MANIFEST-1\n/etc/passwd|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\n../game.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\nbin/./game.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\nbin\\game.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\nbin//game.dat|5|" + H)]
    [InlineData("ALDETO-MANIFEST-1\nGame.dat|5|" + H + "\ngame.DAT|5|" + H)]
    public void ParseManifest_RefusesTheWholeManifestOnAnyFault(string text) =>
        Assert.Null(Integrity.ParseManifest(B(text), out _));

    [Fact]
    public void Verify_RefusesEarly()
    {
        var dir = Temp.Dir();
        var client = Path.Combine(dir, "client");
        string man = Path.Combine(dir, "manifest.bin"), sig = Path.Combine(dir, "manifest.sig");
        Directory.CreateDirectory(Path.Combine(client, "mods"));
        // A loose mods folder is refused before the manifest files are looked for, and those files
        // are still absent at this point.
        Assert.StartsWith("Disallowed loose content in the client: 'mods'", Integrity.Verify(client, man, sig).Message);
        Directory.Delete(Path.Combine(client, "mods"));

        Assert.Equal("The integrity manifest or its signature is missing. Reinstall the client.", Integrity.Verify(client, man, sig).Message);
        File.WriteAllBytes(man, TestVector.Manifest);
        File.WriteAllText(sig, "not base64!");
        Assert.Equal("Corrupt integrity signature.", Integrity.Verify(client, man, sig).Message);
        // Signed, but with the tests' key, not the embedded one.
        File.WriteAllText(sig, TestVector.SigB64);
        var r = Integrity.Verify(client, man, sig);
        Assert.False(r.Ok);
        Assert.Equal("The manifest signature is NOT valid. Files have been tampered with.", r.Message);
        // With a bad signature no mismatch list is built at all, and the result is null.
        Assert.Null(Integrity.ListMismatchingFiles(client, man, sig));
        Assert.StartsWith("The launcher manifest signature is NOT valid", Integrity.VerifyLauncherSelf(dir, man, sig).Message);
    }

    [Fact]
    public void EcdsaP256_VerifiesTheTestVectorOnly()
    {
        var spki = Convert.FromBase64String(TestVector.SpkiB64);
        var sig = Convert.FromBase64String(TestVector.SigB64);
        Assert.True(EcdsaP256.Verify(spki, TestVector.Manifest, sig));

        var tampered = (byte[])TestVector.Manifest.Clone();
        // Flipping one bit in the signed data must break verification.
        tampered[tampered.Length - 2] ^= 1;
        Assert.False(EcdsaP256.Verify(spki, tampered, sig));
        var badDer = (byte[])sig.Clone();
        // Changing the first byte of the DER signature must make it fail to verify rather than
        // throw.
        badDer[0] = 0x31;
        Assert.False(EcdsaP256.Verify(spki, TestVector.Manifest, badDer));
        Assert.False(EcdsaP256.Verify(spki, TestVector.Manifest, sig.Take(20).ToArray()));
        // Integrity checks against the embedded key, which is not the test key, so the same pair
        // fails there.
        Assert.False(Integrity.VerifyManifestSignature(TestVector.Manifest, sig));
    }

    [Fact]
    public async Task SecureHttp_RefusesOversizeWithoutRetryAndRetriesTransientFaults()
    {
        using var server = new FeedServer();
        server.Files["big"] = new byte[1000];
        server.Files["flaky"] = B("payload");
        server.Custom = (path, hit, resp) =>
        {
            // Only the first request for flaky gets a 503; returning false hands later requests to
            // the normal file serving.
            if (path != "flaky" || hit > 1) return false;
            resp.StatusCode = 503;
            resp.Close();
            return true;
        };
        using var http = SecureHttp.Create(TimeSpan.FromSeconds(10));
        var dest = Path.Combine(Temp.Dir(), "file");

        await Assert.ThrowsAsync<SecureHttp.DownloadLimitException>(() =>
            SecureHttp.DownloadResumableAsync(http, server.Url + "big", dest, 999, _ => { }, null, CancellationToken.None));
        // A 1000-byte body against a 999-byte cap fails on the first request with no retry, so the
        // path is requested only once.
        Assert.Equal(1, server.HitsOf("big"));
        await Assert.ThrowsAsync<SecureHttp.DownloadLimitException>(() => SecureHttp.GetBytesCappedAsync(http, server.Url + "big", 999));

        // The size passed is 100 while the body is 7 bytes, and the download still succeeds after
        // one retry, with two requests in all.
        await SecureHttp.DownloadResumableAsync(http, server.Url + "flaky", dest, 100, _ => { }, null, CancellationToken.None);
        Assert.Equal("payload", File.ReadAllText(dest));
        Assert.Equal(2, server.HitsOf("flaky"));
    }

    [Fact]
    public async Task SecureHttp_PauseSeversTheDownloadAndResumeStartsTheFileAgain()
    {
        using var server = new FeedServer();
        // The 40 bytes are sent in chunks of 4. The first request sleeps 300 ms after each chunk,
        // about 3 seconds in all, so it is still running when the pause comes; later requests
        // sleep 10 ms.
        var body = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        server.Custom = (path, hit, resp) =>
        {
            resp.ContentLength64 = body.Length;
            for (int i = 0; i < body.Length; i += 4)
            {
                resp.OutputStream.Write(body, i, 4);
                resp.OutputStream.Flush();
                Thread.Sleep(hit == 1 ? 300 : 10);
            }
            resp.Close();
            return true;
        };
        using var http = SecureHttp.Create(TimeSpan.FromSeconds(30));
        var dest = Path.Combine(Temp.Dir(), "file");
        var pause = new SecureHttp.PauseGate();
        var started = new TaskCompletionSource<bool>();
        var download = SecureHttp.DownloadResumableAsync(http, server.Url + "slow", dest, body.Length,
            _ => started.TrySetResult(true), pause, CancellationToken.None);
        await started.Task;
        pause.Pause();
        await Task.Delay(1500);
        Assert.False(download.IsCompleted);
        // After 1.5 seconds of pause, the download has not finished and no second request has been
        // made.
        Assert.Equal(1, server.HitsOf("slow"));
        pause.Resume();
        await download;
        Assert.Equal(body, File.ReadAllBytes(dest));
        // Resuming makes a second request, and the file still equals the whole body.
        Assert.Equal(2, server.HitsOf("slow"));
    }

    [Fact]
    public void Updater_RefusesACorruptSignatureAndAClientFolderItCannotWrite()
    {
        using var server = new FeedServer();
        TestVector.Serve(server);
        server.Files["manifest.sig"] = B("%%% not base64 %%%");
        var data = Temp.Dir();
        var client = Path.Combine(data, "client");
        var r = Updater.Run(server.Url, data, client, (_, _) => { }, new SecureHttp.PauseGate(), CancellationToken.None);
        // The corrupt signature fails after the write probe, so Ran is true while Ok and Updated
        // are false.
        Assert.Equal((false, false, true), (r.Ok, r.Updated, r.Ran));
        Assert.Equal("The update signature is corrupt.", r.Message);
        Assert.Empty(Directory.GetFileSystemEntries(client));
        Assert.Equal(0, server.HitsOf("client/game.dat"));

        var file = Path.Combine(data, "a-file");
        File.WriteAllText(file, "");
        // The client path lies under a regular file, so the write probe fails: Ran is false, and
        // manifest.bin keeps the single request from the first run.
        r = Updater.Run(server.Url, data, Path.Combine(file, "client"), (_, _) => { }, new SecureHttp.PauseGate(), CancellationToken.None);
        Assert.Equal((false, false), (r.Ok, r.Ran));
        Assert.Equal(1, server.HitsOf("manifest.bin"));
    }

    [Fact]
    public void FileWatchdog_NoticesAChangedOrMissingFile()
    {
        var dir = Temp.Dir();
        var client = Path.Combine(dir, "client");
        Directory.CreateDirectory(client);
        File.WriteAllBytes(Path.Combine(dir, "manifest.bin"), TestVector.Manifest);
        File.WriteAllBytes(Path.Combine(client, "game.dat"), TestVector.GameDat);
        FileWatchdog.Initialize(dir, client, Path.Combine(dir, "manifest.bin"), Path.Combine(dir, "manifest-l.bin"));
        Assert.Null(FileWatchdog.VerifyAll());
        File.WriteAllText(Path.Combine(client, "game.dat"), "jello");
        // VerifyAll returns null while the files match, and a message naming the file once it
        // changes or disappears.
        Assert.Equal("Protected file changed: game.dat", FileWatchdog.VerifyAll());
        File.Delete(Path.Combine(client, "game.dat"));
        Assert.Equal("Protected file missing: game.dat", FileWatchdog.VerifyAll());
    }

    [Fact]
    public void NewsFetch_ReadsObjectAndArrayFormsAndDropsEmptyItems()
    {
        using var server = new FeedServer();
        const string items = "[{\"title\":\"T\"},{\"body\":\"B\",\"category\":7},{\"category\":\"C\",\"url\":\"https://x\"},5]";
        server.Files["obj"] = B("{\"version\":\"2\",\"build\":\"b\",\"items\":" + items + "}");
        server.Files["arr"] = B(items);
        server.Files["noitems"] = B("{\"version\":\"3\"}");

        var obj = News.Fetch(server.Url + "obj");
        Assert.Equal(("2", "b"), (obj.Version, obj.Build));
        // Only the first two items survive: a title alone or a body alone is enough, and the
        // numeric category becomes empty. The item with only a category and url is dropped, and so
        // is the bare 5.
        Assert.Equal(new[] { new News.Item("", "T", "", ""), new News.Item("", "", "B", "") }, obj.Items);
        var arr = News.Fetch(server.Url + "arr");
        Assert.Equal(("", "", 2), (arr.Version, arr.Build, arr.Items.Count));
        Assert.Equal(("3", 0), (News.Fetch(server.Url + "noitems").Version, News.Fetch(server.Url + "noitems").Items.Count));
        // A path the server has no file for gives an empty item list instead of an exception.
        Assert.Empty(News.Fetch(server.Url + "missing").Items);
    }
}
