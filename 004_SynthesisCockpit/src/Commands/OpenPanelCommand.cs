/*
 * Ribbon command that shows or toggles the main panel, parented to Revit's main window handle. Any
 * exception is logged and returned as Failed, with the message prefixed by the product name.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Services;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.Commands;

/// <summary>
/// ReadOnly transaction mode is used because opening the panel does not modify the document.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class OpenPanelCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            ShowPanel();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpenPanelCommand failed");
            message = "Synthesis Cockpit: " + ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>NoInlining: the panel's WPF types are resolved here, inside Execute's try.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowPanel() => MainPanel.ShowOrToggle(RevitContextService.MainWindowHandle);
}
