/*
 * Writes a copy of a project family to an .rfa in a Lordador\Publish folder under the system temp
 * path and returns that path, without opening the file in Revit. The finally block closes the
 * extracted family document on every path. Browser auto-close stays suppressed for the rest of the
 * method.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;

namespace SmartBrowse.EventHandlers;

public sealed class ExportFamilyToTempRequest
{
    public long FamilyId { get; set; }
}

public sealed class ExportFamilyToTempResult
{
    public bool   Success { get; set; }
    public string Path    { get; set; } = string.Empty;
    public string Error   { get; set; } = string.Empty;
}

public sealed class ExportFamilyToTempEventHandler
    : RevitEventHandlerBase<ExportFamilyToTempRequest, ExportFamilyToTempResult>
{
    public override Type RequestType => typeof(ExportFamilyToTempRequest);
    public override string GetName() => "SmartBrowse.ExportFamilyToTemp";

    protected override ExportFamilyToTempResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, ExportFamilyToTempRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new ExportFamilyToTempResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.FamilyId);

        if (doc.GetElement(elemId) is not Family family)
            return new ExportFamilyToTempResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        if (!family.IsEditable)
            return new ExportFamilyToTempResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotEditable") };

        // The using declaration keeps suppression active until the method returns, which is after
        // the finally block has closed the family document.
        using var _ = BrowserWindowManager.SuppressAutoClose();
        Document? famDoc = null;
        try
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "Lordador", "Publish");
            // CreateDirectory does nothing when the folder already exists, so repeated exports
            // reuse it.
            Directory.CreateDirectory(tempDir);
            // Only the sanitized family name picks the path, so families with the same name
            // overwrite each other's file.
            string tempPath = Path.Combine(tempDir, SanitizeFileName(family.Name) + ".rfa");

            famDoc = doc.EditFamily(family);
            famDoc.SaveAs(tempPath, new SaveAsOptions { OverwriteExistingFile = true });
            return new ExportFamilyToTempResult { Success = true, Path = tempPath };
        }
        catch (Exception ex)
        {
            return new ExportFamilyToTempResult { Error = ex.Message };
        }
        finally
        {
            // famDoc is still null if EditFamily threw, so the null-conditional skips the close;
            // Close errors are swallowed so they do not hide the result.
            try { famDoc?.Close(false); } catch { }
        }
    }

    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Famille";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }
}
