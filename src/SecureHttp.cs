using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text.Json;

namespace Aldeto;

internal static class SecureHttp
{
    private const int MaxTransientRetries = 8;

    public static HttpClient Create(TimeSpan timeout)
    {
        // Redirects are turned off, so a 3xx answer fails EnsureSuccessStatusCode in callers
        // instead of being followed.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                      System.Security.Authentication.SslProtocols.Tls13,
            },
        };

        var http = new HttpClient(handler) { Timeout = timeout };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DraneVex");
        return http;
    }

    // Caps the response size, pre-checking Content-Length and counting bytes
    // while streaming.
    public static async Task<byte[]> GetBytesCappedAsync(HttpClient http, string url, long maxBytes,
        CancellationToken ct = default)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Content-Length is only a hint and may be absent; the streaming count below still
        // enforces the cap on the real byte total.
        if (resp.Content.Headers.ContentLength is { } len && len > maxBytes)
            throw new DownloadLimitException($"Response exceeds size limit ({len} > {maxBytes} bytes): {url}");
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        long got = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            got += n;
            // Checked before writing, so the buffer never holds more than maxBytes; a body of
            // exactly maxBytes is accepted.
            if (got > maxBytes)
                throw new DownloadLimitException($"Response exceeded size limit ({maxBytes} bytes): {url}");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    public static async Task DownloadFile(HttpClient http, string url, string dest, long maxBytes,
        Action<long> onProgress, CancellationToken ct = default)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // An over-size declared length is refused before any file is created at dest.
        if (resp.Content.Headers.ContentLength is { } len && len > maxBytes)
            throw new DownloadLimitException($"Download exceeds size limit ({len} > {maxBytes} bytes): {url}");
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any existing file at dest, so an earlier partial download is
        // overwritten, not appended to.
        using var dst = File.Create(dest);

        var buf = new byte[256 * 1024];

        long got = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            got += n;
            // A failure here leaves a partial file at dest; the size check happens before the
            // chunk is written, so it never exceeds maxBytes.
            if (got > maxBytes)
                throw new DownloadLimitException($"Download exceeded size limit ({maxBytes} bytes): {url}");
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            // Reports the running total, not the chunk size, after each write.
            onProgress(got);
        }
    }

    // The one way file downloads go: waits while paused, lets Pause() sever the live attempt, cancels
    // an attempt that makes no progress for StallTimeout, retries transient faults, and after a
    // pause starts the file again (DownloadFile truncates dest). onProgress gets the bytes of the
    // current attempt.
    public static async Task DownloadResumableAsync(HttpClient http, string url, string dest, long maxBytes,
        Action<long> onProgress, PauseGate? pause, CancellationToken ct)
    {
        for (int retries = 0; ; )
        {
            if (pause != null) await pause.WaitWhilePausedAsync(ct);
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var stall = new System.Threading.Timer(_ => attempt.Cancel(), null, StallTimeout, Timeout.InfiniteTimeSpan);
            if (pause != null) pause.LiveCancel = attempt.Cancel;
            try
            {
                await DownloadFile(http, url, dest, maxBytes, got =>
                {
                    stall.Change(StallTimeout, Timeout.InfiniteTimeSpan);
                    onProgress(got);
                }, attempt.Token);
                return;
            }
            catch (Exception) when (!ct.IsCancellationRequested && pause?.IsPaused == true)
            {
                // Paused: not a fault; the loop waits for Resume() and starts the file again.
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && retries < MaxTransientRetries
                                       && (IsTransient(ex) || attempt.IsCancellationRequested))
            {
                retries++;
                await Task.Delay(TimeSpan.FromMilliseconds(500 * retries), ct);
            }
            finally
            {
                if (pause != null) pause.LiveCancel = null;
            }
        }
    }

    // Is this worth retrying? A network fault is; a protocol/size refusal is not
    // — retrying can't fix a server that answers "too big".
    private static bool IsTransient(Exception ex) => ex switch
    {
        DownloadLimitException => false,
        HttpRequestException hre when hre.StatusCode is { } s =>
            (int)s >= 500 || s == HttpStatusCode.RequestTimeout || s == HttpStatusCode.TooManyRequests,
        HttpRequestException => true,   // no StatusCode → connect/DNS/TLS fault
        IOException => true,            // mid-body cut: HttpClient's "error while copying content"
        _ => false,
    };

    // A size refusal; never treated as transient.
    public sealed class DownloadLimitException : IOException
    {
        public DownloadLimitException(string message) : base(message) { }
    }

    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    // Pause(): cancel the live connection and park waiters until Resume().
    public sealed class PauseGate
    {
        /// <summary>
        /// Volatile because Pause and Resume may be called from a UI thread while the loop polls
        /// from another.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// Max count 1 keeps repeated Resume calls from stacking wake-ups.
        /// </summary>
        private readonly SemaphoreSlim _wake = new(0, 1);

        // Registered by the loop for the current attempt: severs the live
        // connection so Pause() acts immediately, not at response end.
        public Action? LiveCancel;

        public bool IsPaused => _paused;

        public void Pause()
        {
            if (_paused) return;
            _paused = true;
            // Invoked after setting the flag, so the cancelled attempt sees it paused rather than
            // as a hard failure.
            LiveCancel?.Invoke();
        }

        public void Resume()
        {
            // A Resume without a preceding Pause is a no-op and releases nothing.
            if (!_paused) return;
            _paused = false;
            try { _wake.Release(); }
            catch (SemaphoreFullException) { /* already signalled */ }
        }

        // Poll wake-up so a cancel always preempts the pause wait.
        public async Task WaitWhilePausedAsync(CancellationToken ct)
        {
            while (_paused)
            {
                ct.ThrowIfCancellationRequested();
                // The 200 ms timeout re-checks _paused even if a wake signal was lost.
                try { await _wake.WaitAsync(TimeSpan.FromMilliseconds(200), ct); }
                catch (OperationCanceledException) when (_paused && !ct.IsCancellationRequested) { }
            }
        }
    }
}
