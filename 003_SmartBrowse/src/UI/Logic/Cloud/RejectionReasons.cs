using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// The moderators' closed vocabulary of refusal reasons, as string-table keys. The free-text
/// note is shown beside the preset phrase, never in its place.
/// </summary>
public static class RejectionReasons
{
    private static readonly HashSet<string> Known = new(System.StringComparer.Ordinal)
    {
        "inappropriate_image",
        "not_purged",
        "duplicate_or_low_quality",
        "rights_doubt",
    };

    /// <summary>Key of the preset phrase for <paramref name="code"/>; an unknown or missing code reads as "other".</summary>
    public static string KeyFor(string? code) =>
        code != null && Known.Contains(code) ? "Comm_Reason_" + code : "Comm_Reason_other";
}
