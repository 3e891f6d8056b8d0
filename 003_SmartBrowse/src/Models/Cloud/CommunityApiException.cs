using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// Non-2xx answer from community-contributions. <see cref="Code"/> and <c>missing</c> carry the
/// contract codes (upload_too_old / required_mismatch / expired_token / …) that the
/// publish flow maps onto its user-facing buckets.
/// </summary>
public sealed class CommunityApiException : Exception
{
    public int Status { get; }
    public string Code { get; }
    public JObject Body { get; }

    /// <summary>Missing fields list on a required_mismatch answer; empty otherwise.</summary>
    public IReadOnlyList<string> Missing { get; }

    /// <summary>
    /// Body is normalized before Missing is parsed, so a null body gives an empty list instead of
    /// throwing.
    /// </summary>
    public CommunityApiException(int status, string code, JObject body)
        : base(FormatMessage(status, code))
    {
        Status = status;
        Code = code ?? string.Empty;
        Body = body ?? new JObject();
        Missing = ParseMissing(Body);
    }

    /// <summary>
    /// An empty or null code shows as "?". For example, 426 with "upload_too_old" gives
    /// "community-contributions 426: upload_too_old".
    /// </summary>
    private static string FormatMessage(int status, string code) =>
        "community-contributions " + status + ": " + (string.IsNullOrEmpty(code) ? "?" : code);

    private static IReadOnlyList<string> ParseMissing(JObject body)
    {
        List<string> list = new List<string>();
        // A missing "missing" entry, or one that is not an array, gives an empty list.
        if (body["missing"] is not JArray array)
        {
            return list;
        }

        foreach (JToken token in array)
        {
            // Entries that are not strings are skipped silently instead of being converted.
            if (token != null && token.Type == JTokenType.String)
            {
                list.Add((string)token!);
            }
        }

        return list;
    }
}
