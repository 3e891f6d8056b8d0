/*
 * QuarantineAll acts only on workshared documents and for the SYN role. It reads the pending
 * orphan ids from GeometricChangeMonitor and reassigns their workset parameter inside one
 * transaction. It then clears the handled ids from the monitor and journals them in the opening
 * model. RevitWriteService.IsWriting is raised around the transaction and lowered in finally. The
 * method returns how many ids were handled, or zero on any refusal or exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Integrity;

/// <summary>
/// Moves elements listed as pending orphans onto the first user workset whose name does not start
/// with "ELTELOR_", then journals each moved id in the opening model.
/// </summary>
public static class OrphanQuarantineService
{
    public static int QuarantineAll(Document doc)
    {
        try
        {
            if (doc == null || !doc.IsWorkshared)
                return 0;

            if (RoleResolver.Resolve() != ProjectRole.SYN)
            {
                LogService.Warning("OrphanQuarantineService: action refusée — rôle non-SYN.");
                return 0;
            }

            var orphans = GeometricChangeMonitor.PendingOrphans;
            if (orphans.Count == 0)
                return 0;

            // The target is whichever non-ELTELOR user workset the collector yields first, so the
            // choice depends on collector order, not on a name.
            var targetWs = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .Cast<Workset>()
                .FirstOrDefault(ws => !ws.Name.StartsWith("ELTELOR_", StringComparison.OrdinalIgnoreCase));

            if (targetWs == null)
            {
                LogService.Warning("OrphanQuarantineService: aucun workset non-ELTELOR disponible.");
                return 0;
            }

            // Collects the handled ids: the elements that were moved, plus ids whose element no
            // longer exists.
            var moved = new List<long>();

            RevitWriteService.IsWriting = true;
            try
            {
                using var tx = new Transaction(doc, "ELTELOR: Quarantaine orphelins");
                tx.Start();

                foreach (var eid in orphans)
                {
                    var el = doc.GetElement(RevitVersionHelper.MakeId(eid));
                    // A deleted element counts as handled, so it is cleared and journaled even
                    // though nothing moved.
                    if (el == null)
                    {
                        moved.Add(eid);
                        continue;
                    }
                    var wsParam = el.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    // Elements with a missing or read-only workset parameter are skipped and stay
                    // pending.
                    if (wsParam == null || wsParam.IsReadOnly)
                        continue;
                    wsParam.Set(targetWs.Id.IntegerValue);
                    moved.Add(eid);
                }

                // If a Set throws first, the transaction is disposed uncommitted and rolled back.
                // The outer catch then returns 0 and no ids are cleared.
                tx.Commit();
            }
            finally
            {
                RevitWriteService.IsWriting = false;
            }

            // Only the handled ids are cleared, so skipped elements are tried again next time.
            GeometricChangeMonitor.ClearOrphans(moved);

            var model = MainViewModel.Instance?.CurrentModel;
            if (model != null && moved.Count > 0)
            {
                var opnPath = OpnService.CurrentPath;
                // Adds one journal entry per handled id, with the target workset name and the
                // current user id.
                void RecordJournal(OpeningModel m)
                {
                    foreach (var eid in moved)
                    {
                        m.Journal.Add(JournalService.BuildSystemEntry(
                            "ORPHAN_QUARANTINED",
                            eid.ToString(),
                            new Dictionary<string, object?>
                            {
                                ["moved_to_workset"] = targetWs.Name,
                                ["by"] = RoleResolver.CurrentUserId()
                            }));
                    }
                }

                try
                {
                    // With a file path, the entries are written through TrySaveTargeted. Without
                    // one, or when the file is write-protected, only the in-memory model gets
                    // them.
                    if (!string.IsNullOrEmpty(opnPath))
                        OpnService.TrySaveTargeted(opnPath, model, RecordJournal);
                    else
                        RecordJournal(model);
                }
                catch (OpnWriteProtectedException)
                {
                    RecordJournal(model);
                }
            }

            LogService.Info(
                "OrphanQuarantineService: {Count} orphelin(s) déplacé(s) vers '{Ws}'.",
                moved.Count, targetWs.Name);

            // The count includes ids of deleted elements.
            return moved.Count;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OrphanQuarantineService.QuarantineAll failed");
            return 0;
        }
    }
}
