using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// One contribution placed per the contributor-handover spec: the derived
/// group memberships (a contribution can live in two groups at once), the
/// primary state the action row follows, and whether To do applies.
/// Refused submissions stay attached so the detail pane can show the
/// reason after navigating away and back.
/// </summary>
public sealed class ContributionView
{
    public CommunityContribution Model { get; set; } = null!;

    /// <summary>Derived primary state; drives the action row.</summary>
    public ContributionState Primary { get; set; }

    /// <summary>Listed in the window's Published group (approved,
    /// not withdrawn).</summary>
    public bool InPublished { get; set; }

    /// <summary>Listed in the window's In review group (active pending).</summary>
    public bool InReview { get; set; }

    /// <summary>Listed in the window's Rejected group.</summary>
    public bool InRejected { get; set; }

    /// <summary>Listed in the window's Withdrawn group.</summary>
    public bool InWithdrawn { get; set; }

    /// <summary>
    /// The latest rejected submission, or else the first rejected one
    /// found; null when nothing was refused.
    /// </summary>
    public CommunitySubmission? RejectedSubmission { get; set; }

    /// <summary>True when the contribution asks for an answer (To do).</summary>
    public bool IsToDo { get; set; }

    /// <summary>
    /// The state the action row acts on when it differs from the headline:
    /// set for a refused update whose approved parent was withdrawn or
    /// removed.
    /// </summary>
    public ContributionState? UnderlyingState { get; set; }
}

/// <summary>
/// Pure placement of contributions into To do / Published / In review /
/// Rejected / Withdrawn. No network, no UI: tests cover the placement
/// tables here.
/// </summary>
public static class ContributionClassifier
{
    /// <summary>
    /// Classifies one contribution. openedRefusalIds are the refused
    /// submissions the user has already opened their reason for (the client
    /// memory of "seen"): a refused submission leaves To do once its reason
    /// has been opened, while an initial refusal always stays in To do.
    /// </summary>
    public static ContributionView Classify(CommunityContribution c, ISet<string>? openedRefusalIds)
    {
        // A null contribution yields a null view; ClassifyAll filters these out.
        if (c == null) return null!;

        var subs = c.Submissions ?? (IReadOnlyList<CommunitySubmission>)System.Array.Empty<CommunitySubmission>();
        var active = c.ActiveSubmission;
        // Latest non-cancelled submission: a takeover refusal stamps the
        // older pending row as rejected while the contribution reads
        // withdrawn, and the reason must still surface.
        var latest = subs.FirstOrDefault(s => s != null && s.Status != "cancelled");
        // Only the newest non-cancelled submission counts; an older rejection followed by a newer
        // submission is not a latest refusal.
        var latestRejected = latest != null && latest.Status == "rejected" ? latest : null;

        bool approved = c.Status == "approved" && !c.WithdrawnAt.HasValue;
        bool inReview = active != null && active.Status == "pending";
        bool withdrawn = c.WithdrawnAt.HasValue;
        // A contribution can be rejected and withdrawn or published at once, so the group flags
        // are independent and the view can sit in two groups.
        bool rejected = c.Status == "rejected" || latestRejected != null;

        CommunitySubmission? rejectedSub = null;
        if (rejected)
        {
            rejectedSub = latestRejected;
            // When the contribution itself is rejected but the latest row is not, the first
            // rejected row in the list supplies the reason.
            if (rejectedSub == null)
                rejectedSub = subs.FirstOrDefault(s => s != null && s.Status == "rejected");
        }

        // Order matters: an in-flight upload beats pending, pending beats any refusal, and a
        // refusal beats withdrawn.
        ContributionState primary;
        if (active != null && active.Status == "uploading")
            primary = ContributionState.UploadInterrupted;
        else if (active != null && active.Status == "pending" && active.Kind == "initial")
            primary = ContributionState.InitialPending;
        else if (active != null && active.Status == "pending" && active.Kind == "update")
            primary = ContributionState.UpdatePending;
        else if (c.Status == "rejected")
            primary = ContributionState.InitialRejected;
        else if (latestRejected != null)
            primary = ContributionState.UpdateRejected;
        else if (c.WithdrawnAt.HasValue)
            primary = ContributionState.Withdrawn;
        else
            primary = ContributionState.Published;

        // A refusal under an approved parent sits in the Rejected group but
        // its action controls act on the underlying state.
        ContributionState? underlying = null;
        // Only an update refusal on an approved contribution gets an underlying state: the
        // withdrawn parent, otherwise the live one.
        if (primary == ContributionState.UpdateRejected && c.Status == "approved")
            underlying = c.WithdrawnAt.HasValue
                ? ContributionState.Withdrawn
                : ContributionState.Published;

        // An initial refusal is always To do; other refusals are To do until their reason was
        // opened, and a null set counts nothing as opened.
        bool isToDo = primary == ContributionState.InitialRejected
                      || rejectedSub != null
                             && (openedRefusalIds == null || !openedRefusalIds.Contains(rejectedSub.Id));

        return new ContributionView
        {
            Model = c,
            Primary = primary,
            InPublished = approved,
            InReview = inReview,
            InRejected = rejected,
            InWithdrawn = withdrawn,
            RejectedSubmission = rejectedSub,
            IsToDo = isToDo,
            UnderlyingState = underlying
        };
    }

    /// <summary>
    /// True when the contribution is online: approved and not withdrawn.
    /// </summary>
    public static bool IsOnline(CommunityContribution c)
    {
        if (c == null) return false;
        return c.Status == "approved" && !c.WithdrawnAt.HasValue;
    }

    /// <summary>
    /// Classifies every contribution and orders the result as the window
    /// reads it: To do entries first, then the most recently updated.
    /// </summary>
    public static IReadOnlyList<ContributionView> ClassifyAll(
        IEnumerable<CommunityContribution>? list,
        ISet<string>? openedRefusalIds)
    {
        if (list == null) return System.Array.Empty<ContributionView>();
        return list
            .Select(c => Classify(c, openedRefusalIds))
            .Where(v => v != null)
            .OrderByDescending(v => v.IsToDo)
            .ThenByDescending(v => v.Model.UpdatedAt)
            .ToList();
    }

    /// <summary>Count for the center switch's red dot (0 hides it).</summary>
    public static int ToDoCount(IEnumerable<ContributionView>? views)
        => views == null ? 0 : views.Count(v => v.IsToDo);
}
