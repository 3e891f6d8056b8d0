/*
 * Deletes a list of families one transaction at a time inside a group that is assimilated into a
 * single undo entry. Before each delete, the family's own id and type ids are collected. If Revit
 * reports any other deleted id, that family's transaction is rolled back and its name is recorded
 * as skipped. Exception messages are joined into Error.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class PurgeFamiliesRequest
{
    /// <summary>
    /// An empty list still starts and assimilates the group and returns all counts at zero.
    /// </summary>
    public List<long> FamilyIds { get; set; } = new();
}

public sealed class PurgeFamiliesResult
{
    public int    Deleted      { get; set; }
    public int    Skipped      { get; set; }
    public List<string> SkippedNames { get; set; } = new();
    public string Error        { get; set; } = string.Empty;
}

public sealed class PurgeFamiliesEventHandler
    : RevitEventHandlerBase<PurgeFamiliesRequest, PurgeFamiliesResult>
{
    public override Type RequestType => typeof(PurgeFamiliesRequest);
    public override string GetName() => "SmartBrowse.PurgeFamilies";

    protected override PurgeFamiliesResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, PurgeFamiliesRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new PurgeFamiliesResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc = uidoc.Document;
        int deleted = 0;
        var skipped = new List<string>();
        var errors  = new List<string>();

        // TransactionGroup engloba todas as sub-transações (uma por família)
        var txGroup = new TransactionGroup(doc, LocalizationService.GetString("Tx_PurgeFamilies"));
        txGroup.Start();

        foreach (long rawId in req.FamilyIds)
        {
            var fid = ToElementId(rawId);
            if (doc.GetElement(fid) is not Family family) continue;

            // Recolher os IDs que esta família é dona ANTES de apagar.
            // Se o Revit devolver IDs fora deste conjunto, o delete cascatou
            // para outras famílias — fazemos rollback desta família.
            var owned = new HashSet<ElementId>(family.GetFamilySymbolIds()) { fid };

            var tx = new Transaction(doc, LocalizationService.GetString("Tx_PurgeFamily"));
            tx.Start();
            // Set before Delete, so the preprocessor is in place when this delete's failures are
            // processed.
            SuppressWarnings(tx);
            try
            {
                var deletedIds = doc.Delete(fid);

                // Verificar se o Revit apagou algo fora do conjunto desta família
                if (deletedIds != null && deletedIds.Any(id => !owned.Contains(id)))
                {
                    tx.RollBack();
                    skipped.Add(family.Name);
                    continue;
                }

                tx.Commit();
                deleted++;
            }
            catch (Exception ex)
            {
                // RollBack runs only while the transaction is still open, so an exception raised
                // after it ended does not throw a second time inside the catch.
                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                errors.Add(ex.Message);
            }
        }

        // Assimilar o group — guarda todas as purges num único undo entry
        txGroup.Assimilate();

        return new PurgeFamiliesResult
        {
            Deleted      = deleted,
            Skipped      = skipped.Count,
            SkippedNames = skipped,
            Error        = errors.Count > 0 ? string.Join("; ", errors) : string.Empty
        };
    }

    private static ElementId ToElementId(long id)
        => new Autodesk.Revit.DB.ElementId(id);

    /// <summary>
    /// The preprocessor deletes every warning and continues, so warnings cannot block Commit.
    /// Failures that are not warnings go through Revit's normal handling.
    /// </summary>
    private static void SuppressWarnings(Transaction tx)
    {
        var opts = tx.GetFailureHandlingOptions();
        opts.SetFailuresPreprocessor(new WarningSwallower());
        opts.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(opts);
    }

    private sealed class WarningSwallower : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            a.DeleteAllWarnings();
            return FailureProcessingResult.Continue;
        }
    }
}
