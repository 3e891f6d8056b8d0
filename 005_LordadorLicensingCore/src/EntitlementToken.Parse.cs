using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// The signed entitlement token is a compact JWS: base64url(header).base64url(payload).base64url(signature),
    /// header {"alg":"ES256"}, signature = ECDSA P-256 / SHA-256 over "header.payload" in r‖s form,
    /// checked against the portal's public key (PublicX, PublicY).
    /// Payload claims:
    ///   product (slug), license_id, edition ("free"|"solo"|"team"), status ("active"|"trialing"|
    ///   "grace_period"|"suspended"|"revoked"|"expired"), exp (unix seconds; absent = no end),
    ///   modules (string array), role ("admin"|"editor"|"viewer"), org_id, seats_total, seats_used,
    ///   machine_id, trial_ends_at (unix seconds), user_id.
    /// </summary>
    public static partial class EntitlementToken
    {
        /// <summary>
        /// Checks the signature and the product binding, then reads the payload. Null on any
        /// failure (format, algorithm, signature, JSON, or a product other than the expected one).
        /// Expiry is left to the callers.
        /// </summary>
        private static Entitlement ParseVerified(string token, string expectedProductSlug, DateTimeOffset now)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return null;
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
                    return null;

                JObject header = JObject.Parse(Encoding.UTF8.GetString(B64UrlDecode(parts[0])));
                if (!string.Equals((string)header["alg"], "ES256", StringComparison.Ordinal)) return null;

                byte[] signature = B64UrlDecode(parts[2]);
                if (signature.Length != 64) return null;
                byte[] signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!VerifyEs256(signedData, signature)) return null;

                JObject payload = JObject.Parse(Encoding.UTF8.GetString(B64UrlDecode(parts[1])));
                string product = (string)payload["product"];
                if (string.IsNullOrEmpty(product)
                    || !string.Equals(product, expectedProductSlug, StringComparison.OrdinalIgnoreCase))
                    return null;

                var e = new Entitlement
                {
                    ProductSlug = product,
                    LicenseId = (string)payload["license_id"] ?? string.Empty,
                    Edition = MapEdition((string)payload["edition"]),
                    Status = MapStatus((string)payload["status"]),
                    ExpiresAt = UnixOrNull(payload["exp"]) ?? DateTimeOffset.MaxValue,
                    Modules = ReadModules(payload["modules"]),
                    Role = MapRole((string)payload["role"]),
                    OrganizationId = (string)payload["org_id"],
                    SeatsTotal = (int?)payload["seats_total"],
                    SeatsUsed = (int?)payload["seats_used"],
                    MachineId = (string)payload["machine_id"] ?? string.Empty,
                    TrialEndsAt = UnixOrNull(payload["trial_ends_at"]),
                    UserId = (string)payload["user_id"],
                    CachedAt = now
                };
                return e;
            }
            catch
            {
                return null;
            }
        }

        private static bool VerifyEs256(byte[] data, byte[] signature)
        {
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = B64UrlDecode(PublicX), Y = B64UrlDecode(PublicY) }
            };
            using (ECDsa ecdsa = ECDsa.Create(parameters))
            {
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
        }

        private static DateTimeOffset? UnixOrNull(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            return DateTimeOffset.FromUnixTimeSeconds((long)t);
        }

        private static List<string> ReadModules(JToken t)
        {
            var list = new List<string>();
            if (t is JArray arr)
                foreach (JToken m in arr)
                    if (m.Type == JTokenType.String && !string.IsNullOrEmpty((string)m)) list.Add((string)m);
            return list;
        }

        private static TeamRole? MapRole(string s)
        {
            TeamRole role;
            return !string.IsNullOrEmpty(s) && Enum.TryParse(s, true, out role) && Enum.IsDefined(typeof(TeamRole), role)
                ? role : (TeamRole?)null;
        }
    }
}
