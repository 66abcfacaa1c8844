using System.Security.Cryptography;

namespace Aldeto
{
    internal static class SessionGate
    {
        /// A fresh random token for each launch, tied to the SHA-256 of the client it is issued for.
        public static string NewSessionToken(string target)
        {
            var nonce = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            return Convert.ToHexString(nonce).ToLowerInvariant() + "." + Integrity.FileHashHex(target);
        }
    }
}
