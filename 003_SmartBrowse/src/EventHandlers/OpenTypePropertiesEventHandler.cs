/*
 * Opens Revit's type properties for one family type: the type is activated if needed, made the
 * only selection, and the edit-type command is posted. The empty result tells the caller nothing,
 * even when no document is open or the id is not a type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class OpenTypePropertiesRequest
{
    public long TypeId { get; set; }
}

public sealed class OpenTypePropertiesResult { }

public sealed class OpenTypePropertiesEventHandler
    : RevitEventHandlerBase<OpenTypePropertiesRequest, OpenTypePropertiesResult>
{
    public override Type RequestType => typeof(OpenTypePropertiesRequest);
    public override string GetName() => "SmartBrowse.OpenTypeProperties";

    protected override OpenTypePropertiesResult ExecuteCore(
        UIApplication app, OpenTypePropertiesRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null) return new OpenTypePropertiesResult();

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.TypeId);

        if (doc.GetElement(elemId) is not FamilySymbol fs)
            return new OpenTypePropertiesResult();

        // Activation changes the document, so it needs its own transaction; types that are already
        // active skip it.
        if (!fs.IsActive)
        {
            using var tx = new Transaction(doc, LocalizationService.GetString("Tx_ActivateType"));
            tx.Start();
            fs.Activate();
            tx.Commit();
        }

        uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { elemId });

        var cmdId = RevitCommandId.LookupCommandId("ID_EDIT_TYPE");
        // PostCommand only queues the command, so the dialog opens after this handler returns and
        // acts on the selection set above. If the command cannot be found or posted, nothing
        // happens.
        if (cmdId != null && app.CanPostCommand(cmdId))
            app.PostCommand(cmdId);

        return new OpenTypePropertiesResult();
    }
}
