using System;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Helpers only, no I/O against the model: a volatile identifier of the open Revit
    /// document, for use as a session key.
    ///
    /// Properties:
    ///   - Computed from <c>PathName</c> (full local path) when the document is saved,
    ///     otherwise from <c>CreationGUID</c>.
    ///   - SHA-256 truncated to 16 hex chars.
    ///   - Returns null on any failure.
    ///
    /// SESSION scope only: NOT a persistent identity (the <c>PathName</c> and
    /// <c>CreationGUID</c> inputs can change).
    /// </summary>
    internal static class DocumentIdentity
    {
        /// <summary>
        /// SHA-256 of the Revit document's PathName (or its <c>CreationGUID</c>
        /// fallback when unsaved), truncated to 16 hex chars. Returns null on
        /// any failure.
        /// </summary>
        public static string Key(Document doc)
        {
            // Any failure, including a null document, yields null rather than an exception.
            try
            {
                string path = doc.PathName;
                // Prefixes keep a path seed and a GUID seed from ever hashing the same input; the
                // path is trimmed and lower-cased so case variants give one key.
                string idSeed = !string.IsNullOrWhiteSpace(path)
                    ? "path:" + path.Trim().ToLowerInvariant()
                    : "guid:" + doc.CreationGUID.ToString("N");
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(idSeed));
                    // First 8 bytes -> 16 hex chars. BitConverter writes "-" separators,
                    // strip them to keep log lines compact.
                    return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogService.Debug("Identité du document indisponible pour le garde familles ELTELOR ({Message})",
                    ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The session key: <see cref="Key"/> when the document has an identity,
        /// otherwise the document object's reference hash
        /// (<see cref="System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode"/>), prefixed with "obj:".
        /// Returns null for a null document. Never used as a persistent identity.
        /// </summary>
        public static string SessionKey(Document doc)
        {
            if (doc == null) return null;
            // The fallback is a reference hash, so it differs for each loaded instance and can
            // collide; use it only within one session.
            return Key(doc) ?? ("obj:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(doc)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
