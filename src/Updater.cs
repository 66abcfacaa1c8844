/*
 * Run first proves that the client folder can take a new file. FetchFeed then downloads the
 * manifest and its signature, verifies both and checks the counter against the floor file. Stale
 * finds the listed files that differ on disk, Download fetches them into uniquely named temporary
 * files, and Place moves each one over its target. SaveManifest stores the manifest, the signature
 * and the raised floor last. SelfUpdate runs the same steps for the launcher folder, with no
 * progress, pause or cancellation, and then restarts the launcher.
 */
using System.Diagnostics;
using System.Text;

namespace Aldeto;

/// <summary>
/// Brings the client folder (manifest.bin) and the launcher folder (manifest-l.bin) up to the feed
/// at one update URL. A manifest is used only when its signature verifies against the embedded key
/// and its counter is not below the last one accepted.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// Ran is false only when Run cannot write to the client folder, before any request is made;
    /// every other outcome, including failure and cancellation, sets it to true.
    /// </summary>
    public readonly record struct Result(bool Ok, bool Updated, bool Ran, string Message);
    public readonly record struct SelfResult(bool Ok, bool Restarting, string Message);

    // The form compares this exact text.
    private const string InUse = "A game file is in use - is Aldeto still open?\nClose the game and press Try again.";
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes for a manifest, and 4 &lt;&lt; 10 is 4,096 bytes for its
    /// signature text.
    /// </summary>
    private const long MaxManifestBytes = 4 << 20, MaxSigBytes = 4 << 10;
    private const string TempSuffix = ".aldetotmp";

    /// <summary>
    /// Sig keeps the signature text as it was downloaded, not the decoded bytes, so the saved .sig
    /// file is byte for byte what the server sent.
    /// </summary>
    private sealed record Feed(byte[] Manifest, byte[] Sig, Dictionary<string, (long Size, string Hash)> Entries, ulong Counter);

    public static Result Run(string url, string dataDir, string clientDir, Action<string, double> progress,
        SecureHttp.PauseGate pause, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(clientDir);
            // Creating and deleting a throwaway file proves write and delete rights before any
            // download; a client path that lies under a regular file already fails here.
            var probe = Path.Combine(clientDir, "write" + TempSuffix);
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            Log.Info("update: client folder not writable: " + ex.Message);
            return new Result(false, false, false, "The client folder cannot be written: " + ex.Message);
        }

        bool updated = false;
        try
        {
            progress("Checking for updates", 0);
            var floorPath = Path.Combine(dataDir, "manifest.floor");
            var feed = FetchFeed(url, "manifest", floorPath, ct);
            var stale = Stale(clientDir, feed.Entries);
            Log.Info($"update: {url} rel {feed.Counter}, {stale.Count} of {feed.Entries.Count} file(s) to fetch");
            // The temporary files are written in dataDir, not in the client folder, so no partial
            // file sits beside the game files.
            var moves = Download(url + "client/", dataDir, stale, feed.Entries, progress, pause, ct);
            foreach (var (tmp, rel) in moves)
            {
                // If one move fails, the files already moved stay replaced and updated records
                // that. The manifest and floor are not saved, so the next run's Stale check finds
                // only the files that are still out of date.
                try { Place(tmp, Target(clientDir, rel)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Info("update: cannot replace " + rel + ": " + ex.Message);
                    moves.ForEach(m => TryDelete(m.Tmp));
                    return new Result(false, updated, true, InUse);
                }
                updated = true;
            }
            // This runs only after every file is in place, so the floor never advances past a
            // release that is not installed.
            SaveManifest(dataDir, "manifest", feed, floorPath);
            progress(updated ? "Update complete" : "Up to date", 1);
            return new Result(true, updated, true, updated ? "Client updated." : "Client is up to date.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This is reached only when ct itself was cancelled; any other
            // OperationCanceledException goes to the general handler below and reports its own
            // message.
            Log.Info("update: cancelled");
            return new Result(false, updated, true, "Update cancelled.");
        }
        catch (Exception ex)
        {
            Log.Info("update: " + url + " failed: " + ex.Message);
            return new Result(false, updated, true, ex.Message);
        }
    }

    public static SelfResult SelfUpdate(string url, string launcherFolder, Action<string> log)
    {
        try
        {
            var floorPath = Path.Combine(launcherFolder, "manifest-l.floor");
            var feed = FetchFeed(url, "manifest-l", floorPath, CancellationToken.None);
            var stale = Stale(launcherFolder, feed.Entries);
            // Even when there is nothing to fetch, the manifest is saved, which raises the floor
            // to this release's counter.
            if (stale.Count == 0)
            {
                SaveManifest(launcherFolder, "manifest-l", feed, floorPath);
                return new SelfResult(true, false, "Launcher is up to date.");
            }
            log("Updating the launcher");
            Log.Info($"self-update: {url} rel {feed.Counter}, {stale.Count} file(s) to fetch");
            // The temporary files go straight into the launcher folder, and this download cannot
            // be paused or cancelled.
            var moves = Download(url + "launcher/", launcherFolder, stale, feed.Entries, (_, _) => { }, null, CancellationToken.None);
            // A running executable cannot be overwritten, but it can be renamed; the next start deletes the .old file.
            var exe = Path.Combine(launcherFolder, "DraneVex.exe");
            // The rename happens only when the manifest lists DraneVex.exe at the top of the
            // folder, matched without regard to case.
            if (File.Exists(exe) && moves.Exists(m => m.Rel.Equals("DraneVex.exe", StringComparison.OrdinalIgnoreCase)))
                File.Move(exe, exe + ".old", true);
            foreach (var (tmp, rel) in moves) Place(tmp, Target(launcherFolder, rel));
            SaveManifest(launcherFolder, "manifest-l", feed, floorPath);
            Log.Info("self-update: files replaced, restarting");
            log("Restarting the launcher");
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = launcherFolder });
            // The new launcher waits for the single-instance mutex this process gives up here.
            Environment.Exit(0);
            return new SelfResult(true, true, "Restarting.");
        }
        catch (Exception ex)
        {
            Log.Info("self-update: " + url + " failed: " + ex.Message);
            return new SelfResult(false, false, ex.Message);
        }
    }

    /// Fetches and checks &lt;name&gt;.bin and &lt;name&gt;.sig; throws with the reason for refusing them.
    private static Feed FetchFeed(string url, string name, string floorPath, CancellationToken ct)
    {
        using var http = SecureHttp.Create(TimeSpan.FromSeconds(15));
        var manifest = SecureHttp.GetBytesCappedAsync(http, url + name + ".bin", MaxManifestBytes, ct).GetAwaiter().GetResult();
        var sigText = SecureHttp.GetBytesCappedAsync(http, url + name + ".sig", MaxSigBytes, ct).GetAwaiter().GetResult();
        byte[] sig;
        try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigText).Trim()); }
        catch (FormatException) { throw new InvalidDataException("The update signature is corrupt."); }
        // The signature covers the raw bytes, and it is checked before ParseManifest ever sees
        // them.
        if (!Integrity.VerifyManifestSignature(manifest, sig))
            throw new InvalidDataException("The update manifest signature is NOT valid. Update refused.");
        var entries = Integrity.ParseManifest(manifest, out var counter)
                      ?? throw new InvalidDataException("The update manifest is invalid.");
        // A counter equal to the floor passes: with a floor of 5, release 5 is accepted again and
        // release 4 is refused.
        if (counter < Integrity.ReadFloor(floorPath))
            throw new InvalidDataException("The update manifest is older than the one installed. Update refused.");
        return new Feed(manifest, sigText, entries, counter);
    }

    private static string Target(string dir, string rel) => Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));

    /// Listed files that are missing or differ in size or SHA-256.
    private static List<string> Stale(string dir, Dictionary<string, (long Size, string Hash)> entries)
    {
        var stale = new List<string>();
        foreach (var kv in entries)
        {
            var path = Target(dir, kv.Key);
            bool same = false;
            try
            {
                // The size check comes first, so a file of the wrong length is never hashed; the
                // hex hashes are compared without regard to case.
                same = File.Exists(path) && new FileInfo(path).Length == kv.Value.Size
                       && string.Equals(Integrity.FileHashHex(path), kv.Value.Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException) { }
            if (!same) stale.Add(kv.Key);
        }
        return stale;
    }

    /// Downloads each file to a temporary file in tempDir and checks its SHA-256. Returns the
    /// temporary files with the paths they replace; none is left behind on failure.
    private static List<(string Tmp, string Rel)> Download(string baseUrl, string tempDir, List<string> rels,
        Dictionary<string, (long Size, string Hash)> entries, Action<string, double> progress,
        SecureHttp.PauseGate? pause, CancellationToken ct)
    {
        var moves = new List<(string Tmp, string Rel)>();
        // total is at least 1, so the progress division never divides by zero. With stale files of
        // 100 and 300 bytes, total is 400; 150 bytes into the second file, progress reports (100 +
        // 150) / 400 = 0.625.
        long total = Math.Max(1, rels.Sum(r => entries[r].Size)), done = 0;
        using var http = SecureHttp.Create(Timeout.InfiniteTimeSpan);
        try
        {
            foreach (var rel in rels)
            {
                var (size, hash) = entries[rel];
                var tmp = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + TempSuffix);
                // The file is recorded before its download starts, so the catch below also removes
                // a partly written file.
                moves.Add((tmp, rel));
                string text = "Downloading " + rel;
                // Each path segment is escaped on its own and the slashes are kept, so bin/My
                // File.dll requests bin/My%20File.dll.
                SecureHttp.DownloadResumableAsync(http, baseUrl + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)),
                    tmp, size, got => progress(text, (done + got) / (double)total), pause, ct).GetAwaiter().GetResult();
                if (new FileInfo(tmp).Length != size || !string.Equals(Integrity.FileHashHex(tmp), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded file does not match the manifest: " + rel);
                done += size;
            }
            return moves;
        }
        catch
        {
            moves.ForEach(m => TryDelete(m.Tmp));
            throw;
        }
    }

    private static void Place(string tmp, string dest)
    {
        // This creates the subfolders that a nested path such as bin/a.dll needs; File.Move with
        // overwrite then replaces any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Move(tmp, dest, true);
    }

    private static void SaveManifest(string dir, string name, Feed feed, string floorPath)
    {
        File.WriteAllBytes(Path.Combine(dir, name + ".bin"), feed.Manifest);
        File.WriteAllBytes(Path.Combine(dir, name + ".sig"), feed.Sig);
        Integrity.WriteFloor(floorPath, feed.Counter);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
