/*
 * Renames one family in the active document inside a single transaction. It returns a localized
 * error when there is no document or the id is not a family, and the exception message when Revit
 * rejects the new name.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class RenameFamilyRequest
{
    public long   FamilyId { get; set; }
    /// <summary>
    /// Marked non-null with null!, but nothing here checks it before it is assigned to the family
    /// name.
    /// </summary>
    public string NewName  { get; set; } = null!;
}

public sealed class RenameFamilyResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = string.Empty;
}

public sealed class RenameFamilyEventHandler
    : RevitEventHandlerBase<RenameFamilyRequest, RenameFamilyResult>
{
    public override Type RequestType => typeof(RenameFamilyRequest);
    public override string GetName() => "SmartBrowse.RenameFamily";

    protected override RenameFamilyResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, RenameFamilyRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new RenameFamilyResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.FamilyId);

        if (doc.GetElement(elemId) is not Family family)
            return new RenameFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        var tx = new Transaction(doc, LocalizationService.GetString("Tx_RenameFamily"));
        tx.Start();
        try
        {
            // A rejected name, such as one another family already uses, throws here; the rollback
            // then keeps the old name.
            family.Name = req.NewName;
            tx.Commit();
            return new RenameFamilyResult { Success = true };
        }
        catch (Exception ex)
        {
            tx.RollBack();
            return new RenameFamilyResult { Error = ex.Message };
        }
    }
}
