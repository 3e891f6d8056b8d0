/*
 * Revit external command that points the viewpoint service at the active document, then asks the
 * production window, owned by Revit's main window, to open on its BCF entry point. Any exception
 * is logged and returned to Revit as a failed result with its message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Production.Services.Data.Access;
using Serilog;

namespace Production.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class BcfCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            Production.Services.Revit.RevitViewpointService.SeedActiveDocument(commandData.Application);
            Production.UI.Views.Showcase.ProductionEntry.Request(
                commandData.Application.MainWindowHandle,
                ProductionEntryPoint.Bcf);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BcfCommand failed");
            message = "Fabrikam Production: " + ex.Message;
            return Result.Failed;
        }
    }
}
