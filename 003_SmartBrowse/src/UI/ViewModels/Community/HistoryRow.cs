namespace SmartBrowse.UI.ViewModels.Community;

using System;
using System.Collections.Generic;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One row of a contribution's submission history shown in the manage modal: what was sent, when, its outcome, and (for an
/// update) the author's changelog. Flat, display-ready strings: the panel maps <see cref="CommunitySubmission"/>s to these via
/// <see cref="From"/> and renders the decision bits through collapsed-when-empty text/icon items.
/// </summary>
public sealed class HistoryRow
{
    /// <summary>When the submission was sent.</summary>
    public DateTime SubmittedAt { get; set; }

    /// <summary>When the submission was decided, or null while it is still open.</summary>
    public DateTime? ReviewedAt { get; set; }

    /// <summary>The submission kind, already worded for the user — "Initial submission" or "Update".</summary>
    public string KindLabel { get; set; } = string.Empty;

    /// <summary>The submission's current state, worded for the user ("Awaiting review", "Approved", "Rejected").</summary>
    public string StatusLabel { get; set; } = string.Empty;

    /// <summary>The author's reason for the update, or empty when there is none.</summary>
    public string Changelog { get; set; } = string.Empty;

    /// <summary>The localized "Uploaded MMM d, yyyy · Decided MMM d, yyyy" line; empty before any date is known.</summary>
    public string DatesText { get; set; } = string.Empty;

    /// <summary>True when there is an updating reason to show — gates the reason block's collapsed visibility.</summary>
    public bool HasChangelog => Changelog.Length > 0;

    /// <summary>Maps a submission to one display row. <c>SubmittedAt</c> prefers the submission's
    /// <c>submitted_at</c> timestamp and falls back to <c>CreatedAt</c> (<see cref="CommunitySubmission.SubmittedAt"/>).</summary>
    public static HistoryRow From(CommunitySubmission s) => new()
    {
        KindLabel = CloudText.L(s.Kind == "update" ? "Comm_Manage_History_Update" : "Comm_Manage_History_Initial"),
        StatusLabel = CloudText.L(HistoryStatusKey(s.Status)),
        SubmittedAt = s.SubmittedAt ?? s.CreatedAt,
        ReviewedAt = s.ReviewedAt,
        Changelog = s.Changelog ?? string.Empty,
        DatesText = DatesLine(s.SubmittedAt ?? s.CreatedAt, s.ReviewedAt),
    };

    /// <summary>Joins the submitted and decided dates into the history row's one-line "Uploaded … · Decided …" string, or empty when neither
    /// is set. Shared with the approved-version rows, which pass only the decision date.</summary>
    internal static string DatesLine(DateTime? submitted, DateTime? decided)
    {
        // At most two segments: the upload date and the decision date.
        var parts = new List<string>(2);
        // A default DateTime is treated as unset, so a zero timestamp never renders as a year-one
        // date.
        if (submitted.HasValue && submitted.Value != default)
        {
            parts.Add(CloudText.LF("Comm_Manage_History_SubmittedOn", CloudText.ShortDate(submitted.Value)));
        }

        // Same rule for the decision date; a null or default value drops only this segment, so an
        // open submission shows just "Uploaded …".
        if (decided.HasValue && decided.Value != default)
        {
            parts.Add(CloudText.LF("Comm_Manage_History_DecidedOn", CloudText.ShortDate(decided.Value)));
        }

        // Empty when neither date is set, which lets the row's collapsed-when-empty text hide; one
        // date gives no separator.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A null status maps like any unknown value: anything outside the four known states reads as
    /// still uploading.
    /// </summary>
    private static string HistoryStatusKey(string status) => (status ?? string.Empty) switch
    {
        "pending" => "Comm_Manage_History_Pending",
        "approved" => "Comm_Manage_History_Approved",
        "rejected" => "Comm_Manage_History_Rejected",
        "cancelled" => "Comm_Manage_History_Cancelled",
        _ => "Comm_Manage_History_Uploading",
    };
}
