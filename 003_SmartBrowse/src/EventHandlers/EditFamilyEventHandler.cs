/*
 * Opens a project family for editing as a standalone document. The family is extracted, saved as
 * an .rfa under the system temp folder and closed; then the browser windows are closed and the
 * saved file is opened and activated in Revit. Browser auto-close is suppressed only around the
 * extract-and-save step, and any exception becomes Error.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;

namespace SmartBrowse.EventHandlers;

public sealed class EditFamilyRequest
{
    public long FamilyId { get; set; }
}

public sealed class EditFamilyResult
{
    public bool   Success { get; set; }
    public string Error   { get; set; } = string.Empty;
}

public sealed class EditFamilyEventHandler
    : RevitEventHandlerBase<EditFamilyRequest, EditFamilyResult>
{
    public override Type RequestType => typeof(EditFamilyRequest);
    public override string GetName() => "SmartBrowse.EditFamily";

    protected override EditFamilyResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, EditFamilyRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
            return new EditFamilyResult { Error = LocalizationService.GetString("Lib_Err_NoActiveDocument") };

        var doc    = uidoc.Document;
        var elemId = new Autodesk.Revit.DB.ElementId(req.FamilyId);

        if (doc.GetElement(elemId) is not Family family)
            return new EditFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotInDocument") };

        // Non-editable families are refused before anything is written to disk, since EditFamily
        // cannot extract them.
        if (!family.IsEditable)
            return new EditFamilyResult { Error = LocalizationService.GetString("Lib_Err_FamilyNotEditable") };

        try
        {
            // Only the family name picks the file, so editing the same family again overwrites the
            // previous temp copy.
            string tempPath = Path.Combine(Path.GetTempPath(),
                SanitizeFileName(family.Name) + ".rfa");

            // Suprimir o auto-close por Deactivated: EditFamily move o foco para a janela
            // de edição da família, disparando Deactivated no browser.
            using (BrowserWindowManager.SuppressAutoClose())
            {
                var famDoc = doc.EditFamily(family);
                // The extracted document is closed without saving whether SaveAs succeeds or
                // throws. Close errors are swallowed so they cannot replace the SaveAs exception
                // or the success result.
                try   { famDoc.SaveAs(tempPath, new SaveAsOptions { OverwriteExistingFile = true }); }
                finally { try { famDoc.Close(false); } catch { } }
            }

            BrowserWindowManager.CloseAll();

            // OpenAndActivateDocument em vez de OpenDocumentFile: se o ficheiro já está
            // aberto na sessão Revit, o Revit lança IOException. OpenAndActivate ativa a
            // janela existente em vez de tentar abrir de novo.
            app.OpenAndActivateDocument(tempPath);

            return new EditFamilyResult { Success = true };
        }
        catch (Exception ex)
        {
            return new EditFamilyResult { Error = ex.Message };
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Replaces each character the file system rejects with an underscore, so "Door: 2/Panel"
        // becomes "Door_ 2_Panel". A null, empty or whitespace name falls back to a fixed name.
        if (string.IsNullOrWhiteSpace(name)) return "Famille";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }
}
