/*
 * Derives a per-user machine id as the lowercase hex SHA-256 of the machine name and user name,
 * joined by "|". It falls back to a fixed string when any step fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lordador.Licensing.Core
{
    public static class LocalMachineId
    {
        public static string Compute()
        {
            try
            {
                // Fingerprint derived from the machine and user names.
                string raw = (Environment.MachineName ?? "?") + "|" + (Environment.UserName ?? "?");
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder(hash.Length * 2);
                    // Two hex digits per byte, so the 32-byte hash gives a 64-character id.
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // Every failure returns this same fixed id, so separate machines that fail end up
                // sharing it.
                return "unknown-machine";
            }
        }
    }
}
