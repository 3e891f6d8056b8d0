using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Which copy the cancel confirmation shows and what the action leaves behind.</summary>
public enum CancelSubmissionOutcome
{
    /// <summary>Withdraws a pending <c>initial</c> submission — the family itself is deleted.</summary>
    DeletesFamily,
    /// <summary>Withdraws a pending update — the approved version keeps serving.</summary>
    KeepsLiveVersion,
    /// <summary>A manufacturer withdrawing a rejected <c>initial</c> returns it to the rejected
    /// workflow: family and actual file stay on the record.</summary>
    RevertsToRejected,
}

public static class CancelSubmissionWording
{
    /// <summary>True when cancelling deletes the family record. Decided by what would survive the
    /// withdrawal, not by the submission's own kind: a family withdrawn while still carrying an
    /// explicitly empty <c>kinds</c> list (legacy or server-patched record) has an
    /// <c>active_submission</c> of kind <c>update</c> yet is not a family with an
    /// approved version, so no copy may claim its approved version keeps serving.</summary>
    public static bool DeletesFamily(CommunityContribution? c)
    {
        // With no contribution there is nothing that could survive, so the deleting wording is the
        // cautious choice.
        if (c == null) return true;
        var submissions = c.Submissions ?? Array.Empty<CommunitySubmission>();
        var activeId = c.ActiveSubmission?.Id;
        // Deletes only when every non-null submission is the active one; a null active id makes
        // every submission with an id count as a survivor.
        return !submissions.Any(s => s != null && !string.Equals(s.Id, activeId, StringComparison.Ordinal));
    }

    public static CancelSubmissionOutcome Resolve(CommunityContribution? c)
    {
        // A pending update keeps the live version when another submission survives the withdrawal.
        if (string.Equals(c?.ActiveSubmission?.Kind, "update", StringComparison.Ordinal) && !DeletesFamily(c))
            return CancelSubmissionOutcome.KeepsLiveVersion;
        return DeletesFamily(c)
            ? CancelSubmissionOutcome.DeletesFamily
            : CancelSubmissionOutcome.RevertsToRejected;
    }
}
