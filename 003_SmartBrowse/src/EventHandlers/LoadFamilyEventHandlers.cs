using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.EventHandlers;

public sealed class CheckFamilyStatusRequest
{
    public string FilePath { get; set; } = string.Empty;
}

public sealed class CheckFamilyStatusResult
{
    public FamilyLoadStatus Status { get; set; }
}

/// <summary>
/// Whether a family file is already loaded in the active document, by family name (the file name
/// without extension). Reads only.
/// </summary>
public sealed class CheckFamilyStatusEventHandler
    : RevitEventHandlerBase<CheckFamilyStatusRequest, CheckFamilyStatusResult>
{
    public override Type RequestType => typeof(CheckFamilyStatusRequest);
    public override string GetName() => "SmartBrowse.CheckFamilyStatus";

    protected override CheckFamilyStatusResult ExecuteCore(UIApplication app, CheckFamilyStatusRequest req)
    {
        var doc = app.ActiveUIDocument?.Document;
        string name = Path.GetFileNameWithoutExtension(req.FilePath ?? string.Empty);
        bool loaded = doc is not null && new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        return new CheckFamilyStatusResult
        {
            Status = loaded ? FamilyLoadStatus.LoadedSameVersion : FamilyLoadStatus.NotLoaded
        };
    }
}

/// <summary>
/// Loads a family file into the active project. A family of the same name already in the project
/// is replaced only after the user agrees; a "no" is a cancelled load. When the caller names the
/// family and the file is named otherwise (a download cache file), the family is loaded from a
/// copy named after it, so the project gets the family under its own name. TypeId is the first
/// type of the loaded family.
/// </summary>
public sealed class LoadFamilyEventHandler
    : RevitEventHandlerBase<FamilyLoadRequest, FamilyLoadResult>
{
    public override Type RequestType => typeof(FamilyLoadRequest);
    public override string GetName() => "SmartBrowse.LoadFamily";

    protected override FamilyLoadResult ExecuteCore(UIApplication app, FamilyLoadRequest req)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc is null || doc.IsFamilyDocument)
            return new FamilyLoadResult { Message = LocalizationService.GetString("Lib_Err_NoActiveDocument") };
        if (string.IsNullOrEmpty(req.FilePath) || !File.Exists(req.FilePath))
            return new FamilyLoadResult { Message = $"File not found: {req.FilePath}" };

        string path = req.FilePath;
        string name = Path.GetFileNameWithoutExtension(path);
        if (!string.IsNullOrWhiteSpace(req.FamilyName) && !string.Equals(req.FamilyName, name, StringComparison.Ordinal))
        {
            name = SafeName(req.FamilyName!);
            var dir = Path.Combine(Path.GetTempPath(), "Lordador", "Load");
            Directory.CreateDirectory(dir);
            var named = Path.Combine(dir, name + ".rfa");
            File.Copy(path, named, overwrite: true);
            path = named;
        }

        var options = new ConfirmingFamilyLoadOptions(name);
        var tx = new Transaction(doc, LocalizationService.GetString("Tx_LoadFamily"));
        tx.Start();
        try
        {
            bool ok = doc.LoadFamily(path, options, out Family family);
            if (!ok || family is null)
            {
                tx.RollBack();
                if (options.UserDeclined)
                    return new FamilyLoadResult { Cancelled = true, Message = "Kept existing — not overwritten." };
                // Revit loads nothing when the same family is already in the project unchanged:
                // that family is the one to place.
                family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))!;
                if (family is null)
                    return new FamilyLoadResult { Message = $"Revit did not load {Path.GetFileName(path)}." };
            }
            else
            {
                tx.Commit();
            }
            var first = family.GetFamilySymbolIds().FirstOrDefault();
            return new FamilyLoadResult
            {
                Success = true,
                TypeId = first is null || first == ElementId.InvalidElementId ? 0 : first.Value,
                Message = family.Name
            };
        }
        catch (Exception ex)
        {
            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
            return new FamilyLoadResult { Message = ex.Message };
        }
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var s = new string(name.Trim().Select(c => invalid.Contains(c) || c is '<' or '>' or ':' or '"' or '|' or '?' or '*' or '\\' or '/' ? '_' : c).ToArray());
        return s.Length == 0 ? "Family" : s;
    }
}

public sealed class OpenExternalFamilyRequest
{
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// Opens a family file from disk in Revit's family editor, as EditFamily does for a loaded
/// family: the browser windows close, then the file opens and takes focus.
/// </summary>
public sealed class OpenExternalFamilyEventHandler
    : RevitEventHandlerBase<OpenExternalFamilyRequest, OpenExternalFamilyResult>
{
    public override Type RequestType => typeof(OpenExternalFamilyRequest);
    public override string GetName() => "SmartBrowse.OpenExternalFamily";

    protected override OpenExternalFamilyResult ExecuteCore(UIApplication app, OpenExternalFamilyRequest req)
    {
        if (string.IsNullOrEmpty(req.FilePath) || !File.Exists(req.FilePath))
            return new OpenExternalFamilyResult { Error = $"File not found: {req.FilePath}" };
        try
        {
            BrowserWindowManager.CloseAll();
            app.OpenAndActivateDocument(req.FilePath);
            return new OpenExternalFamilyResult { Success = true };
        }
        catch (Exception ex)
        {
            return new OpenExternalFamilyResult { Error = ex.Message };
        }
    }
}
