/*
 * Reloads library families into the open project. The folder is scanned once into a name-to-path
 * map and instance counts per type id are taken once. Then each editable, non-in-place family with
 * a matching file is loaded inside its own transaction group. Comparing type names before and
 * after decides whether the group is assimilated or rolled back. Each matched family adds to one
 * of Replaced, Failed or Skipped.
 */
namespace SmartBrowse.EventHandlers;

public sealed class ReloadLibraryRequest
{
    public string FolderPath { get; set; } = string.Empty;
}

/// <summary>
/// Describes one rolled-back reload: the family name, the first dropped type that still had
/// instances, and that type's instance count.
/// </summary>
public sealed class ReloadSkip
{
    public string Name        { get; set; } = string.Empty;
    public int    Instances   { get; set; }
    public string RemovedType { get; set; } = string.Empty;
}

public sealed class ReloadLibraryResult
{
    public int          Replaced      { get; set; }
    public int          Failed        { get; set; }
    public int          Skipped       { get; set; }
    public List<string> ReplacedNames  { get; set; } = new();
    public List<ReloadSkip> SkippedDetails { get; set; } = new();
    public string       Error         { get; set; } = string.Empty;
}

/// <summary>
/// Reloads every family of the active document from the library folder: a family whose
/// "&lt;name&gt;.rfa" is found anywhere under the folder is loaded over the one in the document.
/// Each reload runs in its own transaction group and is rolled back, and counted as skipped, when
/// it would remove a type that still has instances. Families with no file in the folder are left
/// alone and not counted.
/// </summary>
public sealed class ReloadLibraryEventHandler
    : Base.RevitEventHandlerBase<ReloadLibraryRequest, ReloadLibraryResult>
{
    public override Type RequestType => typeof(ReloadLibraryRequest);
    public override string GetName() => "SmartBrowse.ReloadLibrary";

    protected override ReloadLibraryResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app, ReloadLibraryRequest req)
    {
        var result = new ReloadLibraryResult();
        var doc = app.ActiveUIDocument?.Document;
        // Family documents are rejected with the same no-document message as a missing document.
        if (doc is null || doc.IsFamilyDocument)
        {
            result.Error = Lordador.UI.Helpers.LocalizationService.GetString("Lib_Err_NoActiveDocument");
            return result;
        }
        if (string.IsNullOrWhiteSpace(req.FolderPath) || !Directory.Exists(req.FolderPath))
        {
            result.Error = Lordador.UI.Helpers.LocalizationService.GetString("Error_FolderNotFound");
            return result;
        }

        // First file found per family name, ignoring case.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Subfolders are searched too. When two files share a name, the one enumerated first wins.
        // Matching ignores case, so "door.rfa" serves a family named "Door".
        foreach (var f in Directory.EnumerateFiles(req.FolderPath, "*.rfa", SearchOption.AllDirectories))
            files.TryAdd(Path.GetFileNameWithoutExtension(f), f);

        // Counted once for the whole document before any reload, keyed by raw type id value. Types
        // with no instances are absent and read as 0 below.
        var instancesPerType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))
            .Cast<Autodesk.Revit.DB.FamilyInstance>()
            .GroupBy(i => i.GetTypeId().Value)
            .ToDictionary(g => g.Key, g => g.Count());

        var families = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(Autodesk.Revit.DB.Family))
            .Cast<Autodesk.Revit.DB.Family>()
            .Where(f => !f.IsInPlace && f.IsEditable)
            .ToList();

        foreach (var family in families)
        {
            if (!files.TryGetValue(family.Name, out var path)) continue;
            string name = family.Name;

            // Type name → instances, before the reload.
            var before = TypesOf(doc, family)
                .ToDictionary(s => s.Name, s => instancesPerType.TryGetValue(s.Id.Value, out var n) ? n : 0,
                    StringComparer.OrdinalIgnoreCase);

            // One group per family lets a rejected reload undo only this family, while earlier
            // reloads stay committed.
            var group = new Autodesk.Revit.DB.TransactionGroup(doc, "Reload " + name);
            group.Start();
            try
            {
                var tx = new Autodesk.Revit.DB.Transaction(doc, "Reload " + name);
                tx.Start();
                bool loaded;
                Autodesk.Revit.DB.Family? reloaded;
                try
                {
                    loaded = doc.LoadFamily(path, new OverwriteFamilyLoadOptions(), out reloaded);
                    tx.Commit();
                }
                catch
                {
                    // The inner transaction is rolled back before rethrowing, so the outer catch
                    // can roll back the group and count the family as failed.
                    tx.RollBack();
                    throw;
                }

                // A load that returns false or no family is undone and counted as failed, with no
                // log entry.
                if (!loaded || reloaded is null)
                {
                    group.RollBack();
                    result.Failed++;
                    continue;
                }

                var after = new HashSet<string>(TypesOf(doc, reloaded).Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
                // With before {"600": 4, "900": 0} and after {"900", "1200"}, dropped is "600"
                // with 4, so the reload is undone. Losing only "900" is accepted because it had no
                // instances. When nothing matches, the default pair has a null Key.
                var dropped = before.FirstOrDefault(t => t.Value > 0 && !after.Contains(t.Key));
                if (dropped.Key is not null)
                {
                    group.RollBack();
                    result.Skipped++;
                    result.SkippedDetails.Add(new ReloadSkip { Name = name, Instances = dropped.Value, RemovedType = dropped.Key });
                    continue;
                }

                group.Assimilate();
                result.Replaced++;
                result.ReplacedNames.Add(name);
            }
            catch (Exception ex)
            {
                // The group is rolled back only if it has not already ended. The failure is then
                // logged with the family and path but not added to Error.
                if (!group.HasEnded()) group.RollBack();
                result.Failed++;
                Serilog.Log.Warning(ex, "ReloadLibrary: {Family} from {Path} failed", name, path);
            }
        }
        return result;
    }

    /// <summary>
    /// Ids that do not resolve to a FamilySymbol are dropped, so only existing types are compared.
    /// </summary>
    private static IEnumerable<Autodesk.Revit.DB.FamilySymbol> TypesOf(
        Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Family family) =>
        family.GetFamilySymbolIds()
            .Select(id => doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol)
            .Where(s => s is not null)
            .Cast<Autodesk.Revit.DB.FamilySymbol>();
}
