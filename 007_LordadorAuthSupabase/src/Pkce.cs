using System;
using System.Security.Cryptography;
using System.Text;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// PKCE helpers: the verifier stays in memory and only its S256 hash goes into the browser URL.
    /// </summary>
    internal static class Pkce
    {
        /// <summary>Random verifier from the unreserved charset, per RFC 7636 section 4.1.</summary>
        public static string CreateCodeVerifier()
        {
            byte[] bytes = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // base64url(64 bytes) is 86 chars, inside the spec's 43..128 unreserved range.
            return Base64Url(bytes);
        }

        /// <summary>S256: BASE64URL(SHA256(verifier)), no padding.</summary>
        public static string ComputeS256Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        /// <summary>
        /// Turns standard Base64 into base64url: '=' padding removed, '+' becomes '-', '/' becomes
        /// '_'.
        /// </summary>
        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
