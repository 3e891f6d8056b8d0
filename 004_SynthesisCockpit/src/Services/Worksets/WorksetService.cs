/*
 * Locates the reservation workset by name among the model's user worksets, comparing
 * case-insensitively, and creates it when absent. Elements change workset through their
 * ELEM_PARTITION_PARAM parameter in MoveInOpenTransaction, which expects a transaction already
 * open. The public methods call GetOrCreateReservationWorkset, which commits its own transaction,
 * before they open theirs. Openings picks ELTELOR openings out of the model's generic-model family
 * instances and is shared with WorksetMigrationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Services.Worksets;

/// <summary>
/// The reservation workset of a workshared model (ELTELOR_OPENINGS unless the project config
/// names another): created on project initialisation, and every ELTELOR opening moved into it.
/// </summary>
public class WorksetService : IWorksetService
{
    public const string DefaultWorksetName = "ELTELOR_OPENINGS";

    private readonly string _worksetName;

    public WorksetService(string worksetName)
    {
        // A null, empty or blank name falls back to the default.
        _worksetName = string.IsNullOrWhiteSpace(worksetName) ? DefaultWorksetName : worksetName;
    }

    public WorksetId GetOrCreateReservationWorkset(Document doc)
    {
        var existing = Find(doc);
        if (existing != null) return existing.Id;
        using var tx = new Transaction(doc, "ELTELOR — Créer le workset " + _worksetName);
        tx.Start();
        var ws = Workset.Create(doc, _worksetName);
        tx.Commit();
        LogService.Info("WorksetService: workset '{Name}' créé.", _worksetName);
        return ws.Id;
    }

    public void MoveElementToReservationWorkset(Document doc, ElementId elementId)
    {
        // Creating the workset commits first, then the move runs in a second transaction.
        var ws = GetOrCreateReservationWorkset(doc);
        using var tx = new Transaction(doc, "ELTELOR — Déplacer vers " + _worksetName);
        tx.Start();
        MoveInOpenTransaction(doc, elementId, ws);
        tx.Commit();
    }

    public bool IsElementInReservationWorkset(Document doc, ElementId elementId)
    {
        var ws = Find(doc);
        var el = doc.GetElement(elementId);
        return ws != null && el != null && el.WorksetId == ws.Id;
    }

    /// <summary>
    /// A non-workshared model or a missing workset imposes no limit. Otherwise the workset must be
    /// editable, unowned, or owned by the current Revit user name, compared case-insensitively.
    /// </summary>
    public bool IsWorksetEditableByCurrentUser(Document doc)
    {
        if (!doc.IsWorkshared) return true;
        var ws = Find(doc);
        if (ws == null) return true;
        return ws.IsEditable || string.IsNullOrEmpty(ws.Owner)
               || string.Equals(ws.Owner, doc.Application?.Username, StringComparison.OrdinalIgnoreCase);
    }

    public void InitializeProject(Document doc)
    {
        if (!doc.IsWorkshared)
        {
            LogService.Info("WorksetService.InitializeProject: document non workshared — pas de workset.");
            return;
        }
        GetOrCreateReservationWorkset(doc);
    }

    /// <summary>
    /// Moves every ELTELOR opening still outside the reservation workset into it. Elements held
    /// by another user are skipped.
    /// </summary>
    public (int, int) MigrateLegacyReservations(Document doc)
    {
        if (!doc.IsWorkshared) return (0, 0);
        var ws = GetOrCreateReservationWorkset(doc);
        // Only openings outside the workset are touched, so a repeated call finds nothing left and
        // returns (0, 0).
        var toMove = Openings(doc).Where(fi => fi.WorksetId != ws).ToList();
        if (toMove.Count == 0) return (0, 0);

        int moved = 0, skipped = 0;
        var me = doc.Application?.Username;
        using var tx = new Transaction(doc, "ELTELOR — Migrer les réservations");
        tx.Start();
        foreach (var fi in toMove)
        {
            // Borrowed elements are logged with their owner and counted as skipped.
            if (WorksharingUtils.GetCheckoutStatus(doc, fi.Id, out string owner) == CheckoutStatus.OwnedByOtherUser)
            {
                LogService.Info("MigrateLegacyReservations: {Id} tenu par {Owner} — ignoré.", fi.Id.Value, owner);
                skipped++;
                continue;
            }
            // An element whose workset parameter cannot be set also counts as skipped, so moved
            // plus skipped covers every opening that was outside the workset.
            if (MoveInOpenTransaction(doc, fi.Id, ws)) moved++; else skipped++;
        }
        tx.Commit();
        return (moved, skipped);
    }

    internal static IEnumerable<FamilyInstance> Openings(Document doc)
        => new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(RevitReadService.IsEltelorOpening);

    /// <summary>
    /// The first user workset with a matching name wins; the result is null when there is none.
    /// </summary>
    internal Workset? Find(Document doc)
        => new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .Cast<Workset>()
            .FirstOrDefault(w => string.Equals(w.Name, _worksetName, StringComparison.OrdinalIgnoreCase));

    internal static bool MoveInOpenTransaction(Document doc, ElementId elementId, WorksetId ws)
    {
        // A missing element, a missing parameter or a read-only one returns false without changing
        // anything; otherwise the result of Set is returned.
        var p = doc.GetElement(elementId)?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
        if (p == null || p.IsReadOnly) return false;
        return p.Set(ws.IntegerValue);
    }
}
