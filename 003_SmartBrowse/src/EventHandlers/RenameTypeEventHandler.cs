using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class RenameTypeRequest
{
    public long   TypeId  { get; set; }
    public string NewName { get; set; } = string.Empty;
}

public sealed class RenameTypeResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = string.Empty;
}

/// <summary>Renames a family type in one transaction; a name Revit rejects rolls back.</summary>
public sealed class RenameTypeEventHandler
    : RevitEventHandlerBase<RenameTypeRequest, RenameTypeResult>
{
    public override Type RequestType => typeof(RenameTypeRequest);
    public override string GetName() => "SmartBrowse.RenameType";

    protected override RenameTypeResult ExecuteCore(UIApplication app, RenameTypeRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new RenameTypeResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc = uidoc.Document;
        if (doc.GetElement(new ElementId(req.TypeId)) is not FamilySymbol symbol)
            return new RenameTypeResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        var tx = new Transaction(doc, LocalizationService.GetString("Tx_RenameType"));
        tx.Start();
        try
        {
            symbol.Name = req.NewName;
            tx.Commit();
            return new RenameTypeResult { Success = true };
        }
        catch (Exception ex)
        {
            tx.RollBack();
            return new RenameTypeResult { Error = ex.Message };
        }
    }
}
