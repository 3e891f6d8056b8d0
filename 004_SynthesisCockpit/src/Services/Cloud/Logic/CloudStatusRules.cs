using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Cloud.Logic;

/// <summary>Derives the displayed cloud status from a reservation's stable codes.</summary>
public static class CloudStatusRules
{
    /// <summary>"Not sent": a local cockpit draft — never reached the server.</summary>
    public const string Unsent = "unsent";

    /// <summary>Status shown in the Cloud column, from the stable codes + version.</summary>
    /// <param name="be">Reservation phase (new/modified/deleted/...).</param>
    /// <param name="syn">Synthesis verdict (submitted/approved/rejected).</param>
    /// <param name="isServerBacked"><c>true</c> when the reservation has a server row (version &gt; 0).</param>
    public static string Derive(BeStatus be, SynStatus syn, bool isServerBacked)
    {
        // Unsent is checked before the other codes, so a local draft shows "unsent" even when its
        // phase or verdict is set.
        if (!isServerBacked) return Unsent;
        // Deletion outranks the verdict, and the verdict outranks the phase, so an approved new
        // reservation shows "validated", not "new".
        if (be == BeStatus.Deleted) return "deleted";
        if (syn == SynStatus.Rejected) return "refused";
        if (syn == SynStatus.Approved) return "validated";
        if (be == BeStatus.New) return "new";
        if (be == BeStatus.Modified) return "modified";
        // Any phase other than New, Modified or Deleted, with no verdict, falls through to
        // "active".
        return "active";
    }

    /// <summary>A reservation the server already knows (it got a server version).</summary>
    public static bool IsServerBacked(long version) => version > 0;
}
