/*
 * Turns a contribution's submissions into a newest-first list of numbered approved versions, with
 * the newest entry lined up with the contribution's latest version number.
 */
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

public static class ApprovedVersionHistory
{
    public static bool CreatesVersion(CommunitySubmission s) =>
        s != null && s.Status == "approved" && (s.Kind == "initial" || !string.IsNullOrWhiteSpace(s.RevitVersion));

    public static IReadOnlyList<ApprovedVersionEntry> Build(CommunityContribution c)
    {
        if (c == null) return Array.Empty<ApprovedVersionEntry>();
        // Sorts by review time, then submit time, then creation time; submissions with equal keys
        // keep creation order.
        var approved = (c.Submissions ?? Array.Empty<CommunitySubmission>())
            .Where(CreatesVersion)
            .OrderBy(s => s.ReviewedAt ?? s.SubmittedAt ?? s.CreatedAt)
            .ThenBy(s => s.CreatedAt)
            .ToList();
        if (approved.Count == 0) return Array.Empty<ApprovedVersionEntry>();

        var latest = c.LatestVersion?.Number ?? 0;
        // Numbers end at the latest version: latest 5 with 3 approved gives 3, 4, 5. If latest is
        // below the count, numbering starts at 1.
        var baseNumber = Math.Max(0, latest - approved.Count);
        var entries = new List<ApprovedVersionEntry>(approved.Count);
        for (var i = 0; i < approved.Count; i++)
        {
            var s = approved[i];
            entries.Add(new ApprovedVersionEntry
            {
                Number = baseNumber + i + 1,
                RevitVersion = (s.RevitVersion ?? string.Empty).Trim(),
                Changelog = (s.Changelog ?? string.Empty).Trim(),
                SubmittedAt = s.SubmittedAt ?? s.CreatedAt,
                DecidedAt = s.ReviewedAt,
            });
        }
        // The live version always carries its own Revit version (the server echoes it into
        // the latest_version envelope), even though it stays out of the changelog preview.
        var live = entries[entries.Count - 1];
        // The numbers only match when latest is at least the approved count, so the fallback is
        // skipped otherwise.
        if (live.RevitVersion.Length == 0 && c.LatestVersion != null && c.LatestVersion.Number == live.Number)
            live.RevitVersion = (c.LatestVersion.RevitVersion ?? string.Empty).Trim();
        // Reversed so callers get the newest entry first.
        entries.Reverse();
        return entries;
    }
}
