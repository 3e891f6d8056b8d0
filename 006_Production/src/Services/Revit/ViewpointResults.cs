/*
 * Result and value carriers passed back from Revit-thread viewpoint work. A capture, a selection
 * read or a show either carries its value or a failure key and detail, built through the static Ok
 * and Fail factories. ShowResult also carries per-step flags, counts and a list of localisation
 * notes.
 */
using System.Collections.Generic;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Revit;

/// <summary>A viewpoint read from the active Revit view.</summary>
public sealed class CapturedViewpoint
{
    public BcfCamera? Camera { get; init; }
    public BcfComponents? Components { get; init; }
    public byte[]? SnapshotPng { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public ViewpointExtras? Extras { get; init; }
    public string? SuggestedLabel { get; init; }
}

/// <summary>The outcome of a capture: a viewpoint, or a failure key.</summary>
public sealed class CaptureResult
{
    public CapturedViewpoint? Value { get; init; }
    public string? FailureKey { get; init; }
    public string? FailureDetail { get; init; }

    /// <summary>
    /// Success is judged from Value alone; FailureKey is not consulted.
    /// </summary>
    public bool IsSuccess => Value is not null;

    public static CaptureResult Ok(CapturedViewpoint value) => new() { Value = value };

    public static CaptureResult Fail(string failureKey, string? detail) =>
        new() { FailureKey = failureKey, FailureDetail = detail };
}

/// <summary>The current selection read as BCF components, or a failure key.</summary>
public sealed class LinkedSelection
{
    public BcfComponents? Components { get; init; }
    public int Count { get; init; }
    public string? FailureKey { get; init; }
    public string? FailureDetail { get; init; }

    /// <summary>
    /// Success is judged from Components alone, as in CaptureResult.
    /// </summary>
    public bool IsSuccess => Components is not null;

    /// <summary>
    /// Count is the length of Selected, or 0 when the components or their Selected array are null.
    /// </summary>
    public static LinkedSelection Ok(BcfComponents components) =>
        new() { Components = components, Count = components?.Selected?.Length ?? 0 };

    public static LinkedSelection Fail(string failureKey, string? detail) =>
        new() { FailureKey = failureKey, FailureDetail = detail };
}

/// <summary>A localisation key with its format arguments, reported after a show.</summary>
public sealed class ShowNote
{
    public string? Key { get; init; }
    public object[]? Args { get; init; }

    /// <summary>
    /// The params array lets a note carry any number of format arguments, including none.
    /// </summary>
    public static ShowNote Of(string key, params object[] args) => new() { Key = key, Args = args };
}

public sealed class ShowNoteLabel
{
    public ShowNoteLabel(string key)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>The outcome of showing a viewpoint in Revit.</summary>
public sealed class ShowResult
{
    public bool ViewActivated { get; init; }
    public bool CameraApplied { get; init; }
    public bool SectionBoxApplied { get; init; }
    public int SelectedCount { get; init; }
    public int MissingCount { get; init; }
    public string? FailureKey { get; init; }
    public string? FailureDetail { get; init; }

    /// <summary>
    /// A result with no failure key counts as a success even when MissingCount is above zero or a
    /// step flag is false. The counts and flags report the partial outcome.
    /// </summary>
    public bool IsSuccess => FailureKey is null;

    public static ShowResult Fail(string failureKey) => new() { FailureKey = failureKey };

    public static ShowResult Fail(string failureKey, string? detail) =>
        new() { FailureKey = failureKey, FailureDetail = detail };

    /// <summary>
    /// The default empty list gives a result that never sets Notes an empty list instead of null.
    /// </summary>
    public IReadOnlyList<ShowNote> Notes { get; init; } = new List<ShowNote>();
}
