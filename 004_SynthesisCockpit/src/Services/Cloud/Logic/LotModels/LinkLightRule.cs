namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Computes a lot's link light from "where you stand" versus "where you could land".</summary>
public static class LinkLightRule
{
    /// <summary>Versions behind required to reach Red.</summary>
    public const int RedVersionsBehind = 3;
    /// <summary>Changed reservations required to reach Red.</summary>
    public const int RedReservations = 30;
    /// <summary>Versions behind required to reach Orange.</summary>
    public const int OrangeVersionsBehind = 2;
    /// <summary>Changed reservations required to reach Orange.</summary>
    public const int OrangeReservations = 10;

    /// <summary>Link light color for one lot from the linked model version versus the latest.</summary>
    public static LinkLight Compute(bool isLinked, int? linkedVersionNo, int latestVersionNo, int? changedSinceLinked)
    {
        if (!isLinked) return LinkLight.None;
        // A linked lot whose version number is unknown shows Grey, because there is nothing to
        // compare against.
        if (linkedVersionNo is null) return LinkLight.Grey;

        var gap = latestVersionNo - linkedVersionNo.Value;
        // A negative gap means the link is newer than the latest version known here, so staleness
        // cannot be judged.
        if (gap < 0) return LinkLight.Grey;   // linked a version this database never received
        if (gap == 0) return LinkLight.Green; // up to date

        // An unknown change count counts as zero, so the version gap alone decides.
        var changed = changedSinceLinked ?? 0;
        // Either threshold is enough. For example, 1 version behind with 30 changed reservations
        // is Red, and 3 behind with 0 changed is also Red.
        if (gap >= RedVersionsBehind || changed >= RedReservations) return LinkLight.Red;
        // Orange starts at 2 versions behind or 10 changed. For example, 1 behind with 9 changed
        // stays Yellow.
        if (gap >= OrangeVersionsBehind || changed >= OrangeReservations) return LinkLight.Orange;

        return LinkLight.Yellow; // a version behind, nothing costly to redo
    }
}
