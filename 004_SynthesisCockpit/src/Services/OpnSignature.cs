using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services
{
    /// <summary>
    /// Source unique de la signature SHA-256 des fichiers .opn.
    ///
    /// Canonicalisation : le contenu haché est la représentation indentée du document
    /// JSON parsé (JObject.Parse → champ signature retiré → ToString(Indented)).
    /// Si le JSON ne peut pas être parsé, le hash porte sur le texte brut.
    /// </summary>
    public static class OpnSignature
    {
        /// <summary>
        /// Optional when reading, and matched ignoring case.
        /// </summary>
        private const string Prefix = "sha256:";

        /// <summary>Signature à écrire dans un .opn (format canonique \"sha256:&lt;hex&gt;\").</summary>
        public static string Compute(string json) => Prefix + JObjectHash(json);

        /// <summary>
        /// Valide la signature d'un JSON .opn brut contre une signature stockée.
        /// Essaie d'abord le hash canonique, puis le hash du texte brut dont la valeur
        /// de signature est vidée. Signature nue (sans préfixe) acceptée ; valeur vide → false.
        /// Ne jette jamais : une exception de comparaison est loggée et renvoie false.
        /// </summary>
        public static bool Validate(string json, string? storedSig)
        {
            if (string.IsNullOrEmpty(storedSig) || string.IsNullOrEmpty(json))
                return false;

            try
            {
                string expected = storedSig.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                    ? storedSig.Substring(Prefix.Length)
                    : storedSig;

                // Attendu primaire : hash canonique du document parsé.
                string primary = JObjectHash(json);
                if (string.Equals(expected, primary, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Repli : hash du texte brut avec la valeur de signature vidée.
                string secondary = ValueStripHash(json);
                return string.Equals(expected, secondary, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogService.Warning("OpnSignature.Validate failed: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hash d'un raw JSON parsé via JObject, sans le champ signature, re-sérialisé indenté.
        /// </summary>
        private static string JObjectHash(string json)
        {
            string canonical;
            try
            {
                var jo = JObject.Parse(json);
                jo.Remove("signature");
                // Only the top-level "signature" is removed. Whitespace is normalised but key
                // order and values are not, so reformatting keeps the file valid while reordering
                // keys breaks it.
                canonical = jo.ToString(Formatting.Indented);
            }
            catch
            {
                // JSON non parsable — le hash porte sur le raw en fallback.
                canonical = json;
            }
            return Sha256Hex(canonical);
        }

        /// <summary>
        /// Hash du raw JSON dont la valeur de la première clé "signature" est vidée.
        /// Sans clé "signature", le raw entier est haché.
        /// </summary>
        private static string ValueStripHash(string json)
        {
            int keyIdx = json.IndexOf("\"signature\"", StringComparison.Ordinal);
            if (keyIdx < 0)
                return Sha256Hex(json);

            // Takes the first "signature" text anywhere, even nested. Quotes are kept and the
            // content dropped: "signature": "sha256:ab" becomes "signature": "". Bad offsets throw
            // and Validate returns false.
            int valueStartQuote = json.IndexOf('"', json.IndexOf(':', keyIdx) + 1);
            int valueEndQuote = json.IndexOf('"', valueStartQuote + 1);
            return Sha256Hex(json.Substring(0, valueStartQuote + 1) + json.Substring(valueEndQuote));
        }

        private static string Sha256Hex(string content)
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(content));
            // 64 lowercase hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
