using System.Security.Cryptography;
using System.Text;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Hardware identity of the local machine, used to derive the machine identifier.
    /// </summary>
    public sealed class MachineFingerprint
    {
        /// <summary>Windows MachineGuid.</summary>
        public string MachineGuid { get; set; } = string.Empty;

        /// <summary>Current user SID.</summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>Machine name (human-readable; not used for identity).</summary>
        public string MachineName { get; set; } = string.Empty;

        /// <summary>
        /// Derives the primary machine identifier from the fingerprint components.
        /// Lower-case hex SHA-256 of <c>MachineGuid + "|" + UserSid</c>.
        /// </summary>
        public string MachineId => ComputeMachineId(MachineGuid, UserSid);

        /// <summary>
        /// Pure SHA-256 of <paramref name="machineGuid"/>+"|"+<paramref name="userSid"/>.
        /// </summary>
        public static string ComputeMachineId(string machineGuid, string userSid)
        {
            // Null parts concatenate as empty. The "|" separator keeps ("ab","c") and ("a","bc")
            // apart: "ab|c" versus "a|bc". The output is 64 lower-case hex characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "|" + userSid));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
