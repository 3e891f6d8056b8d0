/*
 * Cleans request values before they are serialized. WithoutNul walks objects and arrays
 * recursively and removes NUL characters from strings. It returns the very same token when nothing
 * changed, so each parent can detect a change by reference and copy itself only then. DateOnly and
 * Hours are independent formatting helpers.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// Rewrites applied to request values before they are sent.
    /// - WithoutNul: strips NUL characters from every string, since Postgres text
    ///   cannot hold them; a container is copied only when something inside changes.
    /// - DateOnly/Hours: invariant date text and hours rounded to two places.
    /// </summary>
    internal static class JsonHygiene
    {
        private const char Nul = '\0';

        public static JToken WithoutNul(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Object:
                {
                    var obj = (JObject)token;
                    JObject copy = null;
                    foreach (JProperty p in obj.Properties())
                    {
                        JToken scrubbed = WithoutNul(p.Value);
                        if (!ReferenceEquals(scrubbed, p.Value))
                        {
                            // The first changed child clones the whole container; later changes go
                            // into that same clone, and the caller's token is never modified.
                            if (copy == null) copy = (JObject)obj.DeepClone();
                            copy[p.Name] = scrubbed;
                        }
                    }
                    // An unchanged container returns its original reference, which the parent's
                    // ReferenceEquals check relies on.
                    return copy ?? token;
                }
                case JTokenType.Array:
                {
                    var array = (JArray)token;
                    JArray copy = null;
                    for (int i = 0; i < array.Count; i++)
                    {
                        JToken scrubbed = WithoutNul(array[i]);
                        if (!ReferenceEquals(scrubbed, array[i]))
                        {
                            if (copy == null) copy = (JArray)array.DeepClone();
                            copy[i] = scrubbed;
                        }
                    }
                    return copy ?? token;
                }
                case JTokenType.String:
                {
                    string text = (string)((JValue)token).Value;
                    // A string without NUL comes back as the same instance; one with NUL, such as
                    // "a\0b\0", becomes a new value "ab".
                    if (string.IsNullOrEmpty(text) || text.IndexOf(Nul) < 0) return token;
                    return new JValue(text.Replace(Nul.ToString(), string.Empty));
                }
                default:
                    return token;
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits and hyphens independent of the machine's culture; the
        /// time of day is dropped.
        /// </summary>
        public static string DateOnly(DateTime dateTime)
            => dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// AwayFromZero rounds 2.345 to 2.35 and -2.345 to -2.35, where the default banker's
        /// rounding would give 2.34.
        /// </summary>
        public static decimal Hours(decimal hours)
            => decimal.Round(hours, 2, MidpointRounding.AwayFromZero);
    }
}
