using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>The frame a recorded viewpoint is in, and whether it must be converted to replay it.</summary>
public sealed class ReplayFrameDecision
{
    public ExchangeFrameKind Kind { get; init; }
    public bool Convert { get; init; }
}

public static class ReplayFrameRules
{
    /// <summary>
    /// A record that names its frame is in that frame; an imported record, or one with no Revit
    /// extras at all (written by another tool), is in the document's exchange frame; a Revit
    /// capture that names no frame (version 1) is in Revit's internal frame. Only a frame other
    /// than the internal one is converted.
    /// </summary>
    public static ReplayFrameDecision Decide(ViewpointExtras? extras, ExchangeFrameKind documentKind)
    {
        ExchangeFrameKind kind;
        if (extras != null && extras.Frame != null && ExchangeFrameKinds.TryParse(extras.Frame, out var named)) kind = named;
        else if (extras == null || extras.Imported == true) kind = documentKind;
        else return new ReplayFrameDecision { Kind = ExchangeFrameKind.Internal, Convert = false };
        return new ReplayFrameDecision { Kind = kind, Convert = kind != ExchangeFrameKind.Internal };
    }

    /// <summary>Geometry recorded in a frame that cannot be read here would land in the wrong place.</summary>
    public static bool DropsGeometryWhenFrameUnreadable(ReplayFrameDecision decision) => decision != null && decision.Convert;
}

/// <summary>A note about the frame conversion: its key and the label keys it names.</summary>
public sealed class ReplayFrameNote
{
    public string Key { get; init; } = "";
    public IReadOnlyList<string> LabelKeys { get; init; } = Array.Empty<string>();
}

public static class ReplayFrameNotes
{
    /// <summary>
    /// What the conversion did, worth telling: null when nothing was converted, or when the
    /// conversion went through and nothing was held back.
    /// </summary>
    public static ReplayFrameNote? For(ReplayFrameDecision? decision, ExchangeFrameKind documentKind,
        bool frameUnreadable, bool cameraApplied, bool sectionBoxApplied, bool geometryDropped)
    {
        if (decision == null || !decision.Convert) return null;
        string recorded = LabelKey(decision.Kind);
        if (frameUnreadable && geometryDropped)
            return new ReplayFrameNote { Key = "Bcf_ShowNoteFrameUnreadable", LabelKeys = new[] { recorded } };
        if (decision.Kind != documentKind && (cameraApplied || sectionBoxApplied))
            return new ReplayFrameNote { Key = "Bcf_ShowNoteFrameConverted", LabelKeys = new[] { recorded, LabelKey(documentKind) } };
        return null;
    }

    private static string LabelKey(ExchangeFrameKind kind) => kind switch
    {
        ExchangeFrameKind.ProjectBase => "Bcf_Frame_ProjectBase",
        ExchangeFrameKind.Internal => "Bcf_Frame_Internal",
        _ => "Bcf_Frame_Shared",
    };
}

public static class SelectionLookupRules
{
    /// <summary>A Revit UniqueId names an element only in a model Revit wrote.</summary>
    public static bool AllowsUniqueIdFallback(string? originatingSystem) =>
        originatingSystem != null && originatingSystem.Contains("Revit", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The IFC GlobalId form of a GUID: 22 characters of IFC's base-64 alphabet.</summary>
public static class IfcGuid
{
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    public static string FromGuid(Guid guid)
    {
        // The 128 bits in the GUID's written order; the first character carries the top 2 bits,
        // each of the 21 others 6 bits.
        var value = BigInteger.Parse("0" + guid.ToString("N"), System.Globalization.NumberStyles.HexNumber);
        var chars = new char[22];
        for (int i = 21; i >= 0; i--)
        {
            chars[i] = Alphabet[(int)(value % 64)];
            value /= 64;
        }
        return new string(chars);
    }
}

/// <summary>The image a topic card shows: a thumbnail (source) tried first, the snapshot standing in.</summary>
public sealed class TopicCardImage
{
    public string SnapshotKey { get; init; } = "";
    public string? SourceKey { get; init; }

    public static TopicCardImage Of(BcfViewpoint viewpoint) =>
        new() { SnapshotKey = viewpoint.SnapshotKey ?? "", SourceKey = viewpoint.ThumbKey };

    public static TopicCardImage? FromKeys(string? snapshotKey, string? sourceKey) =>
        string.IsNullOrEmpty(snapshotKey) ? null : new TopicCardImage { SnapshotKey = snapshotKey, SourceKey = sourceKey };
}

/// <summary>The viewpoints the strip shows, and whether they are a stand-in set.</summary>
public sealed class PlateContents
{
    public IReadOnlyList<BcfViewpoint> Viewpoints { get; init; } = Array.Empty<BcfViewpoint>();
    /// <summary>Every viewpoint is cited by a comment, so the strip shows those instead.</summary>
    public bool IsFallback { get; init; }
}

public enum ReplayOutcome { None, Replay, OriginViewsGone }

public sealed class ReplayChoice
{
    public int Index { get; init; } = -1;
    public ReplayOutcome Outcome { get; init; }
}

/// <summary>
/// The "plate" of a topic: its viewpoints that no comment cites (captures in the thread belong
/// to their comment), in strip order.
/// </summary>
public static class PlatePartition
{
    public static PlateContents Contents(IEnumerable<BcfViewpoint> all, IEnumerable<BcfComment> comments, Guid? pendingViewpointId)
    {
        var cited = new HashSet<Guid>((comments ?? Enumerable.Empty<BcfComment>())
            .Where(c => c?.ViewpointId != null).Select(c => c.ViewpointId!.Value));
        var candidates = (all ?? Enumerable.Empty<BcfViewpoint>())
            .Where(v => v != null && v.Id != pendingViewpointId)
            .OrderBy(v => v.SortOrder).ThenBy(v => v.CreatedAt).ToList();
        var plate = candidates.Where(v => !cited.Contains(v.Id)).ToList();
        return plate.Count > 0 || candidates.Count == 0
            ? new PlateContents { Viewpoints = plate }
            : new PlateContents { Viewpoints = candidates, IsFallback = true };
    }

    /// <summary>The card image of a topic: the first plate viewpoint that has a snapshot.</summary>
    public static TopicCardImage? CardImage(IEnumerable<BcfViewpoint> viewpoints, IEnumerable<BcfComment> comments, Guid? pendingViewpointId) =>
        Contents(viewpoints, comments, pendingViewpointId).Viewpoints
            .FirstOrDefault(v => !string.IsNullOrEmpty(v.SnapshotKey)) is { } first ? TopicCardImage.Of(first) : null;

    public static string? ThumbnailKey(IEnumerable<BcfViewpoint> viewpoints, IEnumerable<BcfComment> comments) =>
        CardImage(viewpoints, comments, null)?.SnapshotKey;

    /// <summary>A capture being saved leads; else the plate on screen; else the stored keys.</summary>
    public static TopicCardImage? CardImageFor(TopicCardImage? stored, string? pendingSnapshotKey, TopicCardImage? firstPlate) =>
        !string.IsNullOrEmpty(pendingSnapshotKey) ? new TopicCardImage { SnapshotKey = pendingSnapshotKey }
        : firstPlate ?? stored;

    /// <summary>The Revit view a capture came from; null for an image or a record without one.</summary>
    public static string? OriginViewId(ViewpointExtras? extras) =>
        extras?.Origin is { } o && o.ViewKind != "image" && !string.IsNullOrEmpty(o.ViewUniqueId) ? o.ViewUniqueId : null;

    /// <summary>
    /// The first replayable viewpoint whose view is still there (or that names none); when only
    /// viewpoints whose view is gone are replayable, says so.
    /// </summary>
    public static ReplayChoice FirstReplayable(IReadOnlyList<string?> originIds, ISet<string> existing, IReadOnlyList<bool> replayable)
    {
        bool gone = false;
        for (int i = 0; i < originIds.Count && i < replayable.Count; i++)
        {
            if (!replayable[i]) continue;
            if (originIds[i] == null || existing.Contains(originIds[i]!)) return new ReplayChoice { Index = i, Outcome = ReplayOutcome.Replay };
            gone = true;
        }
        return new ReplayChoice { Outcome = gone ? ReplayOutcome.OriginViewsGone : ReplayOutcome.None };
    }

    /// <summary>Where the selection moves when the thumb at <paramref name="index"/> goes: the next one, else the one before.</summary>
    public static Guid? NeighbourAfterRemoval(IReadOnlyList<Guid> order, int index)
    {
        if (order == null || index < 0 || index >= order.Count) return null;
        if (index + 1 < order.Count) return order[index + 1];
        return index > 0 ? order[index - 1] : null;
    }

    public static int NextSortOrder(IEnumerable<BcfViewpoint> viewpoints)
    {
        var orders = (viewpoints ?? Enumerable.Empty<BcfViewpoint>()).Where(v => v != null && v.SortOrder < int.MaxValue).Select(v => v.SortOrder).ToList();
        return orders.Count == 0 ? 0 : orders.Max() + 1;
    }
}

/// <summary>Which plate viewpoints may not be updated or removed, and what to say about a missing image.</summary>
public static class PlateProtection
{
    public static string? RefusalKey(bool plateIsFallback, string? extrasJson)
    {
        if (plateIsFallback) return "Bcf_PlateCitedLocked";
        try { if (ViewpointExtrasCodec.Deserialize(extrasJson)?.Imported == true) return "Bcf_ImportedViewpointLocked"; }
        catch (ViewpointDataException) { }
        return null;
    }

    public static string MissingImageKey(string? snapshotKey) =>
        string.IsNullOrEmpty(snapshotKey) ? "Bcf_ViewpointNoImage" : "Bcf_ViewpointImageUnavailable";
}
