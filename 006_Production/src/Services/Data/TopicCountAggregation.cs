using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// All-sessions issue totals for the project card. Pure rule — no HTTP, no Revit — so it stays
/// unit testable in isolation.
/// </summary>
public static class TopicCountAggregation
{
    /// <summary>
    /// Fold per-session totals into project totals. Refuses to fold when any session carries
    /// no open or total count — partial totals would be misread as the whole.
    /// </summary>
    public static bool TryAggregate(IReadOnlyList<BcfSession>? sessions, out int open, out int total)
    {
        open = 0;
        total = 0;
        // A null list counts as zero of zero and succeeds, unlike a list holding one session with
        // a missing count.
        if (sessions is null) return true;
        foreach (var s in sessions)
        {
            if (!s.TopicsOpen.HasValue || !s.TopicsTotal.HasValue)
            {
                // Both totals are reset so a caller that ignores the false result never sees a
                // partial sum.
                open = total = 0;
                return false;
            }
            // The sums are unchecked: totals past int.MaxValue wrap negative.
            open += s.TopicsOpen.Value;
            total += s.TopicsTotal.Value;
        }
        return true;
    }
}
