// What Polyfill leaves for net48: the few newer .NET types and members the launcher calls.
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Aldeto
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Compat
    {
        // SubjectPublicKeyInfo of a P-256 key: this header, then 0x04 || X || Y.
        static readonly byte[] P256SpkiHeader =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
        };

        extension(ECDsa ecdsa)
        {
            public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
            {
                if (source.Length != P256SpkiHeader.Length + 64 || !source.Slice(0, P256SpkiHeader.Length).SequenceEqual(P256SpkiHeader))
                    throw new CryptographicException("Not a P-256 SubjectPublicKeyInfo.");
                int x = P256SpkiHeader.Length;
                ecdsa.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = source.Slice(x, 32).ToArray(), Y = source.Slice(x + 32, 32).ToArray() },
                });
                bytesRead = source.Length;
            }

            // A DER SEQUENCE { INTEGER r, INTEGER s } becomes the r || s form net48 verifies.
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
            {
                if (format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return ecdsa.VerifyData(data, signature, hashAlgorithm);
                var rs = new byte[64];
                int pos = 2;
                if (signature.Length < 8 || signature[0] != 0x30 || signature[1] != signature.Length - 2) return false;
                for (int i = 0; i < 2; i++)
                {
                    if (pos + 2 > signature.Length || signature[pos] != 0x02) return false;
                    int len = signature[pos + 1];
                    pos += 2;
                    if (pos + len > signature.Length) return false;
                    int skip = 0;
                    while (skip < len && signature[pos + skip] == 0) skip++;
                    if (len - skip > 32) return false;
                    Array.Copy(signature, pos + skip, rs, i * 32 + 32 - (len - skip), len - skip);
                    pos += len;
                }
                return pos == signature.Length && ecdsa.VerifyData(data, rs, hashAlgorithm);
            }
        }

        extension(HttpRequestException e)
        {
            // net48 keeps the status only in the message of EnsureSuccessStatusCode: "... 503 (Service Unavailable)".
            public HttpStatusCode? StatusCode =>
                Regex.Match(e.Message, @"\b(\d{3}) \(") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
        }

        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

#if MONO
        extension(Environment)
        {
            // Under Mono the process is the mono binary; the launcher's own path is DraneVex.exe's.
            public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }
#endif
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace System.Net.Security
{
    internal sealed class SslClientAuthenticationOptions
    {
        public SslProtocols EnabledSslProtocols { get; set; }
    }
}

namespace System.Net.Http
{
    // net48 has no SocketsHttpHandler: its own handler, with the same settings.
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public SslClientAuthenticationOptions SslOptions
        {
            get => new() { EnabledSslProtocols = SslProtocols };
            set => SslProtocols = value.EnabledSslProtocols;
        }
    }
}
