/*
 * Saves a copy of a project family to a file the user picks in a save dialog. After the family is
 * checked and the dialog is confirmed, the family is extracted into a family document, saved to
 * the chosen path and closed. Cancelling returns Cancelled with Success false and no error.
 */
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;

namespace SmartBrowse.EventHandlers;

public sealed class SaveFamilyRequest
{
    public long FamilyId { get; set; }
}

public sealed class SaveFamilyResult
{
    public bool   Success   { get; set; }
    public bool   Cancelled { get; set; }
    public string Path      { get; set; } = string.Empty;
    public string Error     { get; set; } = string.Empty;
}

public sealed class SaveFamilyEventHandler : RevitEventHandlerBase<SaveFamilyRequest, SaveFamilyResult>
{
    public override Type RequestType => typeof(SaveFamilyRequest);
    public override string GetName() => "SmartBrowse.SaveFamily";

    protected override SaveFamilyResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, SaveFamilyRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new SaveFamilyResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.FamilyId);

        if (doc.GetElement(elemId) is not Autodesk.Revit.DB.Family family)
            return new SaveFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        if (!family.IsEditable)
            return new SaveFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotEditable") };

        // The suggested file name is the raw family name plus .rfa, without the character
        // replacement the temp-file handlers apply.
        var dlg = new SaveFileDialog
        {
            Title    = LocalizationService.GetString("Lib_SaveFamilyTitle"),
            Filter   = LocalizationService.GetString("Comm_Publish_PickRfaFilter"),
            FileName = $"{family.Name}.rfa",
            DefaultExt = ".rfa"
        };

        // ShowDialog returns a nullable bool, so both false and null count as cancelled. The
        // dialog is shown before auto-close suppression starts.
        if (dlg.ShowDialog() != true) return new SaveFamilyResult { Cancelled = true };

        using var _ = BrowserWindowManager.SuppressAutoClose();
        Document? famDoc = null;
        try
        {
            famDoc = doc.EditFamily(family);
            famDoc.SaveAs(dlg.FileName, new SaveAsOptions { OverwriteExistingFile = true });
            return new SaveFamilyResult { Success = true, Path = dlg.FileName };
        }
        catch (Exception ex)
        {
            return new SaveFamilyResult { Error = ex.Message };
        }
        finally
        {
            // famDoc is null if EditFamily threw. Otherwise the extracted document is closed
            // without saving, and Close errors are swallowed so the result stands.
            try { famDoc?.Close(false); } catch { }
        }
    }
}
