using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Models;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Revit;

namespace SmartBrowse.EventHandlers;

/// <summary>
/// Reads the loadable families of a source project (.rvt) or template (.rte) without showing it:
/// the file is opened detached in the background (inside <see cref="SourceReadScope"/>, so the
/// module ignores its open/close events), its families and types are listed, and it is closed
/// without saving. A file saved by a newer Revit is refused before any open.
/// </summary>
public sealed class OpenSourceProjectEventHandler
    : RevitEventHandlerBase<OpenSourceProjectRequest, OpenSourceProjectResult>
{
    private static readonly Regex YearToken = new(@"20\d{2}", RegexOptions.Compiled);

    public override Type RequestType => typeof(OpenSourceProjectRequest);
    public override string GetName() => "SmartBrowse.OpenSourceProject";

    protected override OpenSourceProjectResult ExecuteCore(UIApplication app, OpenSourceProjectRequest request)
    {
        var empty = new List<ProjectFamilyRecord>();
        string current = app.Application.VersionNumber ?? string.Empty;
        string path = request.FilePath ?? string.Empty;

        if (!File.Exists(path))
            return new OpenSourceProjectResult(ProjectReadOutcome.Error, empty, string.Empty, current, $"File not found: {path}");

        string fileVersion = TryReadVersion(path);
        if (int.TryParse(fileVersion, out var fileYear) && int.TryParse(current, out var hostYear) && fileYear > hostYear)
            return new OpenSourceProjectResult(ProjectReadOutcome.VersionTooHigh, empty, fileVersion, current);

        Document? source = null;
        SourceReadScope.Enter();
        try
        {
            source = SourceDocumentOpener.Open(app.Application, path);

            var instancesPerType = new FilteredElementCollector(source)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .GroupBy(i => i.GetTypeId().Value)
                .ToDictionary(g => g.Key, g => g.Count());

            var families = new List<ProjectFamilyRecord>();
            foreach (var family in new FilteredElementCollector(source).OfClass(typeof(Family)).Cast<Family>())
            {
                // Only families that can be extracted (EditFamily) are listed.
                if (family.IsInPlace || !family.IsEditable) continue;

                var symbols = family.GetFamilySymbolIds()
                    .Select(id => source.GetElement(id) as FamilySymbol)
                    .Where(s => s is not null)
                    .Cast<FamilySymbol>()
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                string category = family.FamilyCategory?.Name ?? string.Empty;
                var record = new ProjectFamilyRecord
                {
                    FamilyId = family.Id.Value,
                    Name = family.Name,
                    Category = category,
                    Discipline = LibraryDisciplineMap.Resolve(category).Discipline,
                    SourcePath = path,
                    TypeCount = symbols.Count,
                    Types = symbols.Select(s => new FamilyTypeRecord
                    {
                        Name = s.Name,
                        TypeId = s.Id.Value,
                        InstanceCount = instancesPerType.TryGetValue(s.Id.Value, out var n) ? n : 0
                    }).ToList()
                };
                SetPreview(record, symbols.FirstOrDefault());
                families.Add(record);
            }

            return new OpenSourceProjectResult(
                ProjectReadOutcome.Success,
                families.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                fileVersion,
                current);
        }
        catch (Exception ex)
        {
            return new OpenSourceProjectResult(ProjectReadOutcome.Error, empty, fileVersion, current, ex.Message);
        }
        finally
        {
            try { source?.Close(false); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "OpenSourceProject: closing {Path} failed", path); }
            finally { SourceReadScope.Exit(); }
        }
    }

    private static string TryReadVersion(string path)
    {
        try
        {
            var m = YearToken.Match(BasicFileInfo.Extract(path)?.Format ?? string.Empty);
            return m.Success ? m.Value : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void SetPreview(ProjectFamilyRecord record, FamilySymbol? symbol)
    {
        try { Assign(record, symbol); }
        catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Assign(ProjectFamilyRecord record, FamilySymbol? symbol) =>
        record.Preview = RevitPreview.TryGet(symbol);
}
