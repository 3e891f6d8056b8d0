/*
 * Turns a token string into an Entitlement through two entry points. Verify also rejects a token
 * whose ExpiresAt is already past. VerifySignature skips the expiry check but rejects a token
 * bound to another machine. Both start from ParseVerified and treat a null from it as rejection.
 * The private helpers map the payload's edition and status strings onto the enums and decode
 * base64url segments.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lordador.Licensing.Core
{
    public static partial class EntitlementToken
    {
        private const string PublicX = "Vccb-GBIzz7Sz_SYXqzE7h7LYHLhh9Z5sfmVbXDYyzM";
        private const string PublicY = "ny3ORKX5ojeYsC_ATejsSvNYVV8vh8HA2HPtl2d0dBA";

        // -- Public API -----------------------------------------------------------

        public static Entitlement Verify(string token, string expectedProductSlug, DateTimeOffset now)
        {
            var e = ParseVerified(token, expectedProductSlug, now);
            // Only an expiry strictly earlier than now is rejected. No grace window applies here,
            // unlike in EntitlementValidator.
            if (e == null || e.ExpiresAt < now) return null;
            return e;
        }

        /// <summary>
        /// Verify signature + product binding ONLY (NOT expiry, NOT revocation) — used to
        /// hydrate the cached/currently-active license across restarts/offline. Re-validating
        /// at hydration would wrongly flip to Free on a legit offline expiry; grace/expiry/
        /// revocation reconciliation happens later in connected mode (RevalidateAsync).
        /// </summary>
        public static Entitlement VerifySignature(string token, string expectedProductSlug, string localMachineId)
        {
            Entitlement e = ParseVerified(token, expectedProductSlug, DateTimeOffset.UtcNow);
            if (e == null) return null;
            // The machine check is skipped when either id is empty, so a token without a
            // MachineId, or a caller with no local id, is accepted. The ids compare
            // case-insensitively.
            if (!string.IsNullOrEmpty(e.MachineId) && !string.IsNullOrEmpty(localMachineId)
                && !string.Equals(e.MachineId, localMachineId, StringComparison.OrdinalIgnoreCase))
                return null;
            return e;
        }

        private static Lordador.Licensing.Core.Edition MapEdition(string s)
        {
            // Null becomes empty and the comparison ignores case, so null, "" or any unknown name
            // yields Free.
            switch ((s ?? string.Empty).ToLowerInvariant())
            {
                case "team":
                    return Lordador.Licensing.Core.Edition.Team;
                case "solo":
                    return Lordador.Licensing.Core.Edition.Solo;
                default:
                    return Lordador.Licensing.Core.Edition.Free;
            }
        }

        private static Lordador.Licensing.Core.LicenseStatus MapStatus(string s)
        {
            switch ((s ?? string.Empty).ToLowerInvariant())
            {
                case "active":
                    return Lordador.Licensing.Core.LicenseStatus.Active;
                case "trialing":
                    return Lordador.Licensing.Core.LicenseStatus.Trial;
                case "grace_period":
                    return Lordador.Licensing.Core.LicenseStatus.GracePeriod;
                case "suspended":
                    return Lordador.Licensing.Core.LicenseStatus.Suspended;
                case "revoked":
                    return Lordador.Licensing.Core.LicenseStatus.Revoked;
                case "expired":
                    return Lordador.Licensing.Core.LicenseStatus.Expired;
                default:
                    // A missing or unknown status string is read as Active. The portal's
                    // "trialing" maps to Trial.
                    return Lordador.Licensing.Core.LicenseStatus.Active;
            }
        }

        private static byte[] B64UrlDecode(string s)
        {
            // Restores the standard alphabet and padding: a 22-character segment (length % 4 == 2)
            // gains "==", and a 23-character one gains "=". A length with remainder 1 passes
            // through unpadded, and FromBase64String throws FormatException on it.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
