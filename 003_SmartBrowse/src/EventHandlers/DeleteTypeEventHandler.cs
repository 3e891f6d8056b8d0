/*
 * Deletes a batch of family types by raw element id. Each delete gets its own transaction, so one
 * failure leaves the others committed. The result counts successful deletes and joins every
 * failure message with "; ".
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class DeleteTypeEventHandler : RevitEventHandlerBase<DeleteTypeRequest, DeleteTypeResult>
{
    public override Type RequestType => typeof(DeleteTypeRequest);
    public override string GetName() => "SmartBrowse.DeleteType";

    protected override DeleteTypeResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, DeleteTypeRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new DeleteTypeResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc = uidoc.Document;
        int deleted = 0;
        var errors  = new List<string>();

        foreach (long id in req.TypeIds)
        {
            var elemId = new Autodesk.Revit.DB.ElementId(id);
            // Ids that do not resolve to a FamilySymbol are skipped silently and are not counted
            // as errors. A duplicate id, already deleted earlier in the loop, is skipped the same
            // way.
            if (doc.GetElement(elemId) is not FamilySymbol) continue;

            var tx = new Transaction(doc, LocalizationService.GetString("Tx_DeleteType"));
            tx.Start();
            try
            {
                doc.Delete(elemId);
                tx.Commit();
                deleted++;
            }
            catch (Exception ex)
            {
                tx.RollBack();
                errors.Add(ex.Message);
            }
        }

        // For ids [5, 6, 7], where 6 is not a type and deleting 7 throws, Deleted is 1 and Error
        // holds only 7's message.
        return new DeleteTypeResult
        {
            Deleted = deleted,
            Error   = errors.Count > 0 ? string.Join("; ", errors) : string.Empty
        };
    }
}
