using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class PlaceInstanceRequest
{
    public long TypeId { get; set; }
}

public sealed class PlaceInstanceResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = string.Empty;
}

/// <summary>
/// Activates a family type and starts Revit's interactive placement of it in the active view.
/// </summary>
public sealed class PlaceInstanceEventHandler
    : RevitEventHandlerBase<PlaceInstanceRequest, PlaceInstanceResult>
{
    public override Type RequestType => typeof(PlaceInstanceRequest);
    public override string GetName() => "SmartBrowse.PlaceInstance";

    protected override PlaceInstanceResult ExecuteCore(UIApplication app, PlaceInstanceRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null || uidoc.Document.IsFamilyDocument)
            return new PlaceInstanceResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc = uidoc.Document;
        if (doc.GetElement(new ElementId(req.TypeId)) is not FamilySymbol symbol)
            return new PlaceInstanceResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        try
        {
            if (!symbol.IsActive)
            {
                var tx = new Transaction(doc, LocalizationService.GetString("Tx_ActivateType"));
                tx.Start();
                symbol.Activate();
                tx.Commit();
            }
            uidoc.PromptForFamilyInstancePlacement(symbol);
            return new PlaceInstanceResult { Success = true };
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc ends the placement: not a failure.
            return new PlaceInstanceResult { Success = true };
        }
        catch (Exception ex)
        {
            return new PlaceInstanceResult { Error = ex.Message };
        }
    }
}
