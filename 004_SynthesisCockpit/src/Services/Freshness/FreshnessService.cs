/*
 * Runs link freshness scans on the Revit thread and publishes the latest FreshnessSnapshot as
 * shared state behind a lock. Listeners hear of changes through Changed, raised on the WPF
 * dispatcher. RequestScan replaces the current snapshot with the scan result, or with a failed
 * snapshot on error. MeasureAsync scans for one reservation, posts that result to a callback, and
 * updates the shared snapshot only when the scan succeeds. OwnLotOf gives the scanner the active
 * document's owner lot when plugin writes are allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.ViewModels;
using ReservationEntry = SynthesisCockpit.Models.ReservationEntry;

namespace SynthesisCockpit.Services.Freshness;

internal static class FreshnessService
{
    public static event Action? Changed;

    public static FreshnessSnapshot Current
    {
        // The lock makes readers see either the old snapshot reference or the new one, since scans
        // swap it from the Revit thread.
        get { lock (Gate) return _current; }
    }

    public static void Reset()
    {
        lock (Gate) _current = new FreshnessSnapshot();
        RaiseChanged();
    }

    public static void RequestScan(Models.OpeningModel model)
    {
        try
        {
            if (model == null || !CloudSession.IsCloudProject)
                return;
            if (!RevitContextService.IsReady)
                return;

            // The reservations are copied before dispatch, so the Revit-thread lambda works on a
            // fixed list.
            var rows = model.Reservations?.ToList() ?? new List<ReservationEntry>();
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                FreshnessSnapshot snap;
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    snap = LinkFreshnessScanner.Scan(doc, rows, OwnLotOf(doc));
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "FreshnessService: scan failed");
                    snap = FreshnessSnapshot.Failed();
                }
                // Unlike MeasureAsync, a failed scan also replaces the current snapshot here.
                lock (Gate) _current = snap;
                RaiseChanged();
            });
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "FreshnessService.RequestScan failed");
        }
    }

    public static void MeasureAsync(ReservationEntry row, Models.OpeningModel model,
                                   Action<FreshnessResult?> onResult)
    {
        // Without a callback there is nothing to do. Every later path posts onResult once, with
        // null when checking is impossible or fails.
        if (onResult == null) return;
        if (row == null || string.IsNullOrEmpty(row.Uid) ||
            !CloudSession.IsCloudProject || !RevitContextService.IsReady)
        {
            Post(() => onResult(null));
            return;
        }

        // If there is no model or no reservation list, only the requested row is scanned.
        var rows = model?.Reservations?.ToList() ?? new List<ReservationEntry> { row };
        try
        {
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                FreshnessResult? res = null;
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    var snap = LinkFreshnessScanner.Scan(doc, rows, OwnLotOf(doc));
                    // A failed scan leaves the current snapshot untouched and the callback gets
                    // null.
                    if (snap.ScanSucceeded)
                    {
                        // TryGetValue sets res to null when the uid is not in the scan.
                        snap.ByUid.TryGetValue(row.Uid, out res);
                        lock (Gate) _current = snap;
                        RaiseChanged();
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "FreshnessService.MeasureAsync failed for {Uid}", row.Uid);
                }
                Post(() => onResult(res));
            });
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "FreshnessService.MeasureAsync dispatch failed");
            Post(() => onResult(null));
        }
    }

    private static string? OwnLotOf(Document? doc)
    {
        try
        {
            if (doc == null) return null;
            var d = DocumentOwnershipService.DecisionFor(doc);
            // Returns null when there is no decision or it forbids plugin writes.
            return d != null && d.AllowsPluginWrites ? d.OwnerLot : null;
        }
        catch (Exception ex)
        {
            LogService.Warning("Fraîcheur : propriétaire de la maquette active illisible ({Message})",
                ex.Message);
            return null;
        }
    }

    private static void RaiseChanged()
    {
        // Copying the delegate first fixes the set of subscribers. A handler exception is caught
        // and logged on the dispatcher.
        var handler = Changed;
        if (handler == null) return;
        Post(() =>
        {
            try { handler(); }
            catch (Exception ex) { LogService.Error(ex, "FreshnessService.Changed handler failed"); }
        });
    }

    private static void Post(Action action)
    {
        // BeginInvoke only queues the action, so callers return before it runs.
        try { RevitContextService.WpfDispatch.BeginInvoke(action); }
        catch (Exception ex) { LogService.Error(ex, "FreshnessService.Post failed"); }
    }

    private static readonly object Gate = new();
    private static FreshnessSnapshot _current = new();
}
