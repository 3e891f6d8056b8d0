using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Which row takes the selection when the selected family left the list.</summary>
public static class ManageSelectionFallback
{
    /// <summary>
    /// The nearest still-visible neighbour of <paramref name="previousId"/> in the order shown
    /// before the reload: the next one below it, else the closest above it; null when none is
    /// left or the previous row is unknown.
    /// </summary>
    public static string? Resolve(IReadOnlyList<string>? previousOrder, string? previousId, System.Func<string, bool> isVisible)
    {
        if (previousOrder is null || string.IsNullOrEmpty(previousId) || isVisible is null) return null;
        int at = -1;
        for (int i = 0; i < previousOrder.Count; i++)
        {
            if (previousOrder[i] == previousId) { at = i; break; }
        }
        if (at < 0) return null;
        for (int i = at + 1; i < previousOrder.Count; i++)
            if (!string.IsNullOrEmpty(previousOrder[i]) && isVisible(previousOrder[i])) return previousOrder[i];
        for (int i = at - 1; i >= 0; i--)
            if (!string.IsNullOrEmpty(previousOrder[i]) && isVisible(previousOrder[i])) return previousOrder[i];
        return null;
    }
}
