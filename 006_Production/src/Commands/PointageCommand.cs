/*
 * Revit external command with the same flow as the BCF command, but it opens the production window
 * on its check-in entry point.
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
public class PointageCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Seeding runs before the request, so if it throws, no window is requested and the
            // catch reports the failure.
            Production.Services.Revit.RevitViewpointService.SeedActiveDocument(commandData.Application);
            Production.UI.Views.Showcase.ProductionEntry.Request(
                commandData.Application.MainWindowHandle,
                ProductionEntryPoint.CheckIn);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PointageCommand failed");
            // Revit shows this message to the user when the command returns Failed.
            message = "Fabrikam Production: " + ex.Message;
            return Result.Failed;
        }
    }
}
