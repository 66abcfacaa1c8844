namespace Aldeto
{
    // Re-checks, while the client runs, the files that the client and launcher manifests list.
    internal static class FileWatchdog
    {
        static volatile (string Path, string Rel, long Size, string Hash)[] _files = Array.Empty<(string, string, long, string)>();

        public static void Initialize(string launcherDir, string clientDir, string clientManifest, string launcherManifest)
        {
            var files = new List<(string, string, long, string)>();
            foreach (var (dir, manifest) in new[] { (clientDir, clientManifest), (launcherDir, launcherManifest) })
            {
                Dictionary<string, (long Size, string Hash)>? entries = null;
                try { entries = Integrity.ParseManifest(File.ReadAllBytes(manifest)); } catch { }
                if (entries is null) continue;
                foreach (var kv in entries)
                    files.Add((Path.Combine(dir, kv.Key.Replace('/', Path.DirectorySeparatorChar)), kv.Key, kv.Value.Size, kv.Value.Hash));
            }
            _files = files.ToArray();
        }

        /// Null while every remembered file still matches; otherwise names the first one that does not.
        public static string? VerifyAll()
        {
            foreach (var f in _files)
            {
                try
                {
                    if (!File.Exists(f.Path)) return "Protected file missing: " + f.Rel;
                    if (new FileInfo(f.Path).Length != f.Size || !string.Equals(Integrity.FileHashHex(f.Path), f.Hash, StringComparison.OrdinalIgnoreCase))
                        return "Protected file changed: " + f.Rel;
                }
                catch (IOException) { }
            }
            return null;
        }
    }
}
