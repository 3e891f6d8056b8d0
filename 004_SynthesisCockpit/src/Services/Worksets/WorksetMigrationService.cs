/*
 * Moves ELTELOR openings into the reservation workset in one Revit transaction per run and returns
 * a MigrationRecord of the outcome. PreflightCheck counts the openings and those outside the
 * workset. RunMigration targets every opening outside it, while RetryPending targets only the
 * previous record's pending UniqueIds and carries over its migrated count, blocked and failed
 * lists and snapshot. Both pass the record to Migrate, which fills it element by element, then to
 * Finish, which totals the lists, sets the state and stores the record in the model. Rollback uses
 * the snapshot, keyed by UniqueId, to restore former worksets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Migration;

namespace SynthesisCockpit.Services.Worksets;

/// <summary>What the migration wizard shows before it starts.</summary>
public sealed class MigrationPreflight
{
    public bool IsWorkshared { get; set; }
    public int TotalReservations { get; set; }
    public int RequiringMigration { get; set; }
    /// <summary>
    /// In a workshared model exactly one of these two holds. In a non-workshared one both are
    /// false, since RequiringMigration stays 0.
    /// </summary>
    public bool AlreadyComplete => IsWorkshared && RequiringMigration == 0;
    public bool CanProceed => IsWorkshared && RequiringMigration > 0;
}

/// <summary>One progress report of a migration run.</summary>
public sealed class MigrationProgress
{
    public string Phase { get; set; }
    public int Current { get; set; }
    public int Total { get; set; }
    public string CurrentElementName { get; set; }
}

/// <summary>
/// The workset migration wizard's work, on the Revit thread: moves ELTELOR openings into the
/// reservation workset one by one, recording each element's former workset so the run can be
/// rolled back. Elements held by another user are pending (a retry may take them later),
/// elements whose workset cannot be set are blocked, errors are failed. The record is stored in
/// the model and the .opn saved when a path is known.
/// </summary>
public class WorksetMigrationService
{
    private readonly WorksetService _worksets;
    private readonly string _opnPath;

    public WorksetMigrationService(string worksetName, string opnPath)
    {
        _worksets = new WorksetService(worksetName);
        _opnPath = opnPath;
    }

    public MigrationPreflight PreflightCheck(Document doc)
    {
        var pf = new MigrationPreflight { IsWorkshared = doc.IsWorkshared };
        var openings = WorksetService.Openings(doc).ToList();
        pf.TotalReservations = openings.Count;
        if (!doc.IsWorkshared) return pf;
        var ws = _worksets.Find(doc);
        // With no workset yet, every opening needs moving. Otherwise, for example, 10 openings of
        // which 3 already sit in the workset give 7.
        pf.RequiringMigration = ws == null ? openings.Count : openings.Count(fi => fi.WorksetId != ws.Id);
        return pf;
    }

    public MigrationRecord RunMigration(Document doc, OpeningModel model, IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        // The workset is created in its own transaction before Migrate opens the migration one.
        var ws = _worksets.GetOrCreateReservationWorkset(doc);
        var targets = WorksetService.Openings(doc).Where(fi => fi.WorksetId != ws).ToList();
        var record = new MigrationRecord { State = MigrationState.InProgress };
        Migrate(doc, ws, targets, record, progress, ct);
        return Finish(record, model);
    }

    public MigrationRecord RetryPending(Document doc, MigrationRecord previous, OpeningModel model,
        IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        var ws = _worksets.GetOrCreateReservationWorkset(doc);
        // Only elements still in the document are retried; a pending UniqueId whose element is
        // gone simply drops out.
        var pending = new HashSet<string>(previous.PendingElements ?? new List<string>());
        var targets = WorksetService.Openings(doc).Where(fi => pending.Contains(fi.UniqueId)).ToList();
        // The lists and snapshot are copied, so the previous record is left unchanged, and the
        // snapshot keeps the former worksets of both runs for Rollback. PendingElements is not
        // carried over, so only elements still pending after this pass remain.
        var record = new MigrationRecord
        {
            State = MigrationState.InProgress,
            TotalMigrated = previous.TotalMigrated,
            BlockedElements = new List<string>(previous.BlockedElements ?? new List<string>()),
            FailedElements = new List<string>(previous.FailedElements ?? new List<string>()),
            PreMigrationSnapshot = new Dictionary<string, int>(previous.PreMigrationSnapshot ?? new Dictionary<string, int>()),
        };
        Migrate(doc, ws, targets, record, progress, ct);
        return Finish(record, model);
    }

    /// <summary>Puts every element of the snapshot back in its former workset.</summary>
    public void Rollback(Document doc, MigrationRecord record, IProgress<MigrationProgress> progress)
    {
        var snapshot = record?.PreMigrationSnapshot;
        // A record with no snapshot has nothing to restore and opens no transaction.
        if (snapshot == null || snapshot.Count == 0) return;
        int i = 0;
        using var tx = new Transaction(doc, "ELTELOR — Annuler la migration");
        tx.Start();
        foreach (var kv in snapshot)
        {
            progress?.Report(new MigrationProgress { Phase = "Restauration", Current = ++i, Total = snapshot.Count, CurrentElementName = kv.Key });
            // Elements deleted since the migration are passed over.
            var el = doc.GetElement(kv.Key);
            if (el != null) WorksetService.MoveInOpenTransaction(doc, el.Id, new WorksetId(kv.Value));
        }
        tx.Commit();
    }

    private static void Migrate(Document doc, WorksetId ws, List<FamilyInstance> targets, MigrationRecord record,
        IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        // All moves share this transaction, so they commit together once the loop ends, even after
        // a cancellation.
        using var tx = new Transaction(doc, "ELTELOR — Migration workset");
        tx.Start();
        for (int i = 0; i < targets.Count; i++)
        {
            var fi = targets[i];
            // On cancellation the current element and every later one become pending. For example,
            // 20 targets cancelled at index 5 leave 15 pending, while the 5 moves already made are
            // kept.
            if (ct.IsCancellationRequested)
            {
                record.PendingElements.AddRange(targets.Skip(i).Select(t => t.UniqueId));
                break;
            }
            progress?.Report(new MigrationProgress { Phase = "Migration", Current = i + 1, Total = targets.Count, CurrentElementName = fi.Name });
            try
            {
                // An element borrowed by another user cannot be moved now, so it is left for
                // RetryPending.
                if (WorksharingUtils.GetCheckoutStatus(doc, fi.Id, out _) == CheckoutStatus.OwnedByOtherUser)
                {
                    record.PendingElements.Add(fi.UniqueId);
                    continue;
                }
                // The former workset is read before the move so that the snapshot can restore it.
                int from = fi.WorksetId.IntegerValue;
                if (WorksetService.MoveInOpenTransaction(doc, fi.Id, ws))
                {
                    // Only moved elements enter the snapshot. An element whose workset parameter
                    // is missing or read-only is recorded as blocked.
                    record.PreMigrationSnapshot[fi.UniqueId] = from;
                    record.TotalMigrated++;
                }
                else record.BlockedElements.Add(fi.UniqueId);
            }
            catch (Exception ex)
            {
                // A failure on one element is logged and counted as failed without stopping the
                // loop.
                LogService.Warning("WorksetMigration: {Id} — {Message}", fi.Id.Value, ex.Message);
                record.FailedElements.Add(fi.UniqueId);
            }
        }
        tx.Commit();
    }

    private MigrationRecord Finish(MigrationRecord record, OpeningModel model)
    {
        record.TotalPending = record.PendingElements.Count;
        record.TotalBlocked = record.BlockedElements.Count;
        record.TotalFailed = record.FailedElements.Count;
        // Any pending, blocked or failed element makes the run Partial; for example, 12 moved and
        // 1 pending gives Partial.
        record.State = record.TotalPending + record.TotalBlocked + record.TotalFailed == 0
            ? MigrationState.Complete : MigrationState.Partial;
        record.CompletedAt = DateTime.UtcNow;
        // Without a model the record is only returned. With a model but no .opn path, it is stored
        // but not saved.
        if (model != null)
        {
            model.Migration = record;
            if (!string.IsNullOrEmpty(_opnPath)) OpnService.Save(_opnPath, model);
        }
        return record;
    }
}
