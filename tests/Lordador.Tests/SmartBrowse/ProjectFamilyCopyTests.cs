/*
 * Checks that a family from another project file is copied, with its types, into the active
 * document through ProjectFamilyExtractionService, which sends the request through
 * ExternalEventDispatcher to ExtractProjectFamilyEventHandler. A DocumentOpened subscriber fills
 * the source document when it opens, so the Column family can only come from that file. A second
 * copy of the same record meets the family already present. The queued No answer to the overwrite
 * prompt must then become a Cancelled status, and only one Column family may remain.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.Services.ProjectReader;
using SmartBrowse.Services.Revit;

namespace Lordador.Tests.SmartBrowse;

/// <summary>Project Families: a family of another project copied into the active one, through the
/// module's extraction service and its Revit handler.</summary>
[Collection("SmartBrowseRevit")]
public sealed class ProjectFamilyCopyTests
{
    [Fact]
    public async Task A_family_of_another_project_is_copied_into_the_active_project_and_a_refused_overwrite_is_a_cancel()
    {
        var s = new RevitSession();
        // The path must exist on disk before extraction; the family content comes from the
        // DocumentOpened subscriber below, not from the file's text.
        var source = Path.Combine(Directory.CreateTempSubdirectory("sb-copy-").FullName, "Tower.rvt");
        File.WriteAllText(source, "rvt");
        s.App.DocumentOpened += (_, e) =>
        {
            // Guard so only the opening of the source file gets the Column family; any other
            // document opened in the session stays untouched.
            if (e.Document.PathName != source) return;
            var fam = e.Document.AddElement(new Family { Name = "Column", FamilyCategory = new Category("Structural Columns") });
            e.Document.AddElement(new FamilySymbol { Name = "C1", Family = fam });
            e.Document.AddElement(new FamilySymbol { Name = "C2", Family = fam });
        };
        var extraction = new ProjectFamilyExtractionService(
            new ExternalEventDispatcher(new IRevitEventHandler[] { new ExtractProjectFamilyEventHandler() }, new LoggerConfiguration().CreateLogger()),
            new LoggerConfiguration().CreateLogger());
        var record = new ProjectFamilyRecord { Name = "Column", SourcePath = source };

        var copied = await extraction.ExtractToProjectAsync(record);

        Assert.True(copied.Success, copied.Message);
        // TypeId of the result points at the first type of the copied family, C1.
        var type = Assert.IsType<FamilySymbol>(s.Doc.GetElement(new ElementId(copied.TypeId)));
        Assert.Equal(("Column", "C1"), (type.FamilyName, type.Name));
        // Both types arrive, in source order, under the same copied Family object.
        Assert.Equal(new[] { "C1", "C2" }, s.Doc.Elements.OfType<FamilySymbol>().Where(t => t.Family == type.Family).Select(t => t.Name));

        // The No is consumed by the overwrite prompt raised because Column now already exists in
        // the active document.
        TaskDialog.NextResults.Enqueue(TaskDialogResult.No);
        var again = await extraction.ExtractToProjectAsync(record);
        Assert.Equal(ExtractStatus.Cancelled, again.Status);
        Assert.Single(s.Doc.Elements.OfType<Family>(), f => f.Name == "Column");
    }
}
