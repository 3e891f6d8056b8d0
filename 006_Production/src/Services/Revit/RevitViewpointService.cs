using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Production.Models;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.Services.Revit;

/// <summary>
/// The production <see cref="IRevitViewpointService"/>: every read and every write is marshalled
/// through <see cref="RevitBridge"/> onto the Revit thread, so the API objects a
/// <see cref="CapturedViewpoint"/> is built from are only ever read on the Revit thread.
/// </summary>
internal sealed class RevitViewpointService : IRevitViewpointService
{
    public bool HasActiveDocument => RevitHostContext.HasActiveDocument;

    /// <summary>
    /// Resolves the active document from the Revit host and records it in
    /// <see cref="RevitHostContext"/>. Pure snapshot, no Revit mutation.
    /// </summary>
    public static void SeedActiveDocument(UIApplication? uiapp)
    {
        try
        {
            var doc = uiapp?.ActiveUIDocument?.Document;
            RevitHostContext.HasActiveDocument = doc is not null && doc.IsValidObject;
            // Title is read only when the document is valid; otherwise the name is reset to empty.
            RevitHostContext.ActiveDocumentName = RevitHostContext.HasActiveDocument ? doc!.Title : string.Empty;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Active document seed failed");
        }
    }

    /// <summary>
    /// The Revit version recorded in <see cref="RevitHostContext"/>, or null when unknown.
    /// </summary>
    public string? ActiveRevitVersion
    {
        get
        {
            // An empty recorded version is reported as null, like an unknown one.
            if (!string.IsNullOrEmpty(RevitHostContext.VersionNumber)) return RevitHostContext.VersionNumber;
            return null;
        }
    }

    public string? ActiveDocumentName
    {
        get
        {
            if (!string.IsNullOrEmpty(RevitHostContext.ActiveDocumentName)) return RevitHostContext.ActiveDocumentName;
            return null;
        }
    }

    public Task<CaptureResult> CaptureActiveViewAsync(CancellationToken ct) =>
        RevitBridge.RunAsync(
            ViewpointCaptureEngine.Capture,
            CaptureResult.Fail("Bcf_CaptureFailedNoBridge", null), ct);

    public Task<LinkedSelection> GetSelectionAsync(CancellationToken ct) =>
        RevitBridge.RunAsync(
            ViewpointCaptureEngine.ReadSelection,
            LinkedSelection.Fail("Bcf_CaptureFailedNoBridge", null), ct);

    public Task<ShowResult> ShowViewpointAsync(BcfViewpoint viewpoint, ViewpointExtras extras, bool alignCamera, CancellationToken ct) =>
        RevitBridge.RunAsync(
            app => ViewpointReplayEngine.Replay(app, viewpoint, extras, alignCamera),
            ShowResult.Fail("Bcf_ShowFailedNoBridge"), ct);

    /// <summary>
    /// The exchange frame the document itself records. Read on the Revit thread, marshalled through
    /// the bridge like every other read here. A bridge that is not ready, or a read that fails,
    /// yields null rather than a guess.
    /// </summary>
    public async Task<ExchangeFrameKind?> ReadExchangeFrameAsync(CancellationToken ct)
    {
        try
        {
            return await RevitBridge.RunAsync(
                app =>
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    // No active document gives null, which callers treat the same as an unreadable
                    // setting.
                    return doc is { } d ? ExchangeFrameSetting.Read(d) : (ExchangeFrameKind?)null;
                },
                (ExchangeFrameKind?)null, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Exchange frame read failed");
            return null;
        }
    }

    public async Task<bool> WriteExchangeFrameAsync(ExchangeFrameKind kind, CancellationToken ct)
    {
        try
        {
            return await RevitBridge.RunAsync(
                app =>
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    // No active document counts as a failed write, never as a success.
                    return doc is not null && ExchangeFrameSetting.Write(doc, kind);
                }, false, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Exchange frame write failed");
            return false;
        }
    }

    public async Task<IReadOnlyCollection<string>> ExistingViewsAsync(IReadOnlyList<string> viewUniqueIds, CancellationToken ct)
    {
        IReadOnlyCollection<string> none = Array.Empty<string>();
        if (viewUniqueIds is null || viewUniqueIds.Count == 0) return none;

        // Copied before marshalling, so a caller changing its list afterwards cannot affect the
        // lookup on Revit's thread.
        var wanted = new List<string>(viewUniqueIds);
        try
        {
            return await RevitBridge.RunAsync(
                app => ResolveViews(app, wanted),
                none, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Existing-view lookup failed");
            return none;
        }
    }

    private static IReadOnlyCollection<string> ResolveViews(UIApplication app, List<string> ids)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var doc = app?.ActiveUIDocument?.Document;
            if (doc is null || !doc.IsValidObject) return found;

            foreach (var id in ids)
            {
                // Duplicate and empty ids are skipped, so the result holds each existing view
                // once.
                if (string.IsNullOrEmpty(id) || found.Contains(id)) continue;
                try
                {
                    // Only views count: a unique id that resolves to another kind of element is
                    // reported as missing.
                    if (doc.GetElement(id) is View v && v.IsValidObject) found.Add(id);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Log.Debug(ex, "View {UniqueId} could not be resolved", id);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Existing-view lookup threw on the Revit thread");
        }
        return found;
    }
}
