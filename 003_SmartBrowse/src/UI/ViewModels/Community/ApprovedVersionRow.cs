namespace SmartBrowse.UI.ViewModels.Community;

using System.Collections.Generic;
using System.Globalization;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One row of the approved-version timeline in the contribution manage modal — the version number, its reason
/// for updating, and a meta line of the Revit band and the approval date. Built from an
/// <see cref="ApprovedVersionEntry"/> by <see cref="From"/>; the panel renders the changelog through a
/// collapsed-when-empty text block.
/// </summary>
public sealed class ApprovedVersionRow
{
    /// <summary>"v{Number}" marker, recomputed from the number.</summary>
    public string Label => "v" + Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The version's 1-based number within its component.</summary>
    public int Number { get; set; }

    /// <summary>The Revit version the approved release targets, or empty when unknown.</summary>
    public string RevitVersion { get; set; } = string.Empty;

    /// <summary>The update's reason for updating, or empty when there is none.</summary>
    public string Changelog { get; set; } = string.Empty;

    /// <summary>Whether the row carries a changelog — gates the row's collapsed-when-empty changelog block.</summary>
    public bool HasChangelog => Changelog.Length > 0;

    /// <summary>The "<c>Revit {RevitVersion}</c> · <c>Decided …</c>" meta line; collapsed when empty.</summary>
    public string MetaText { get; set; } = string.Empty;

    /// <summary>Projects an approved version as the row the timeline renders. The Revit band, when set, and the
    /// approval date ride on the meta line.</summary>
    public static ApprovedVersionRow From(ApprovedVersionEntry e)
    {
        // Holds the Revit segment and the date segment, in that fixed order.
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(e.RevitVersion))
        {
            // Null and empty Revit versions are both skipped, so the meta line never shows a bare
            // "Revit".
            parts.Add(CloudText.LF("Comm_Manage_RowRevit", e.RevitVersion));
        }

        // Only the decision date is passed, so this yields "Decided …" or empty, never an
        // "Uploaded" segment.
        var dates = HistoryRow.DatesLine(submitted: null, e.DecidedAt);
        // An empty date string is left out so the join below adds no dangling separator.
        if (dates.Length > 0)
        {
            parts.Add(dates);
        }

        // Null Revit version and changelog become empty so HasChangelog and the bindings never see
        // null.
        return new ApprovedVersionRow
        {
            Number = e.Number,
            RevitVersion = e.RevitVersion ?? string.Empty,
            Changelog = e.Changelog ?? string.Empty,
            MetaText = string.Join(" · ", parts),
        };
    }
}
