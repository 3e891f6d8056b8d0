/*
 * Deletes one family, named by its raw element id, from the active document inside a single
 * transaction. The outcome comes back through DeleteFamilyResult as success, a localized error or
 * the exception message.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class DeleteFamilyRequest
{
    public long FamilyId { get; set; }
}

public sealed class DeleteFamilyResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = string.Empty;
}

public sealed class DeleteFamilyEventHandler
    : RevitEventHandlerBase<DeleteFamilyRequest, DeleteFamilyResult>
{
    public override Type RequestType => typeof(DeleteFamilyRequest);
    public override string GetName() => "SmartBrowse.DeleteFamily";

    protected override DeleteFamilyResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, DeleteFamilyRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new DeleteFamilyResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.FamilyId);

        // The Family check stops an id that names a type, an instance or any other element from
        // being deleted through this path. An id with no element also lands here, because
        // GetElement then yields nothing.
        if (doc.GetElement(elemId) is not Family)
            return new DeleteFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        var tx = new Autodesk.Revit.DB.Transaction(
            doc, LocalizationService.GetString("Tx_DeleteFamily"));
        tx.Start();
        try
        {
            doc.Delete(elemId);
            tx.Commit();
            return new DeleteFamilyResult { Success = true };
        }
        catch (Exception ex)
        {
            // Rolling back leaves the document as it was before Start; the exception text becomes
            // Error while Success stays false.
            tx.RollBack();
            return new DeleteFamilyResult { Error = ex.Message };
        }
    }
}
