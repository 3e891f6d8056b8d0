/*
 * Exercises the Revit-side handlers end to end. Each test builds a RevitSession, which makes its
 * document current, and then calls a service (RevitFamilyService, SmartLoadService or
 * ProjectFileReaderService). That service's requests go through ExternalEventDispatcher to the
 * handler registered for them. The assertions then read the document's elements directly, so each
 * check is against what the handler changed, not only what the service returned.
 * UIApplication.Current and the queued TaskDialog answers are process-wide, which is why the class
 * sits in the non-parallel SmartBrowseRevit collection.
 */
using Autodesk.Revit.UI;
using Serilog;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.Revit;

namespace Lordador.Tests.SmartBrowse;

/// <summary>
/// Requests go through the module's own path: a service → ExternalEventDispatcher → the handler,
/// run by the stand-in Revit on its document.
/// </summary>
[Collection("SmartBrowseRevit")]
public sealed class RevitHandlerTests
{
    /// <summary>
    /// Builds a dispatcher holding just the given handlers, with a Serilog logger configured with
    /// no sinks.
    /// </summary>
    private static ExternalEventDispatcher Dispatcher(params IRevitEventHandler[] handlers) =>
        new(handlers, new LoggerConfiguration().CreateLogger());

    /// <summary>
    /// Registers the five handlers RevitFamilyService uses for listing, duplicating, renaming,
    /// deleting and reloading; the cache goes out so a caller could inspect it, though every test
    /// here discards it.
    /// </summary>
    private static RevitFamilyService FamilyService(out LoadedFamilyCacheService cache)
    {
        cache = new LoadedFamilyCacheService();
        var dispatcher = Dispatcher(new GetLoadedFamiliesEventHandler(), new DuplicateTypeEventHandler(),
            new RenameTypeEventHandler(), new DeleteTypeEventHandler(), new ReloadLibraryEventHandler());
        return new RevitFamilyService(dispatcher, cache);
    }

    [Fact]
    public async Task Loaded_families_are_read_from_the_active_document_with_types_and_instances()
    {
        var s = new RevitSession();
        var (door, doorTypes) = s.AddFamily("Door Single", "Doors", "900x2100", "800x2100");
        s.Place(doorTypes[0], 3);
        s.AddFamily("Pipe Tag", "Pipe Tags", "Standard");
        // An in-place family is added to show that the listing leaves it out.
        s.Doc.AddElement(new Autodesk.Revit.DB.Family { Name = "InPlace Wall", IsInPlace = true });

        var families = await FamilyService(out _).GetLoadedFamiliesAsync();

        // Only Door Single and Pipe Tag come back, in that order; the in-place wall is absent.
        Assert.Equal(new[] { "Door Single", "Pipe Tag" }, families.Select(f => f.Name));
        var d = families[0];
        Assert.Equal(door.Id.Value, d.FamilyId);
        // The Doors category is read as the Architecture discipline.
        Assert.Equal(Discipline.Architecture, d.Discipline);
        // The three instances placed on 900x2100 are counted both for the family and for that
        // type.
        Assert.Equal(3, d.InstanceCount);
        Assert.Equal(2, d.TypeCount);
        Assert.Equal(3, d.Types.Single(t => t.Name == "900x2100").InstanceCount);
        // Pipe Tags is an annotation category, so the second family is flagged as annotation.
        Assert.True(families[1].IsAnnotation);
    }

    [Fact]
    public async Task Type_duplicate_rename_and_delete_change_the_document()
    {
        var s = new RevitSession();
        var (_, types) = s.AddFamily("Chair", "Furniture", "Chair", "Chair 2");
        var svc = FamilyService(out _);

        // The source type is Chair and "Chair 2" is already taken, so the name search moves on to
        // "Chair 3".
        var copy = await svc.DuplicateTypeAsync(types[0].Id.Value);
        Assert.NotNull(copy);
        Assert.Equal("Chair 3", copy!.Name);   // first free "<name> n"
        Assert.IsType<Autodesk.Revit.DB.FamilySymbol>(s.Doc.GetElement(new Autodesk.Revit.DB.ElementId(copy.TypeId)));

        var renamed = await svc.RenameTypeAsync(copy.TypeId, "Chair Large");
        Assert.True(renamed.Success);
        Assert.Equal("Chair Large", s.Doc.GetElement(new Autodesk.Revit.DB.ElementId(copy.TypeId)).Name);

        var deleted = await svc.DeleteTypeAsync(copy.TypeId);
        Assert.True(deleted.Success);
        // GetElement gives null once the deleted type is gone from the document.
        Assert.Null(s.Doc.GetElement(new Autodesk.Revit.DB.ElementId(copy.TypeId)));
    }

    [Fact]
    public async Task Requests_queued_before_revit_runs_the_event_are_each_answered()
    {
        var s = new RevitSession();
        var (_, types) = s.AddFamily("Chair", "Furniture", "A", "B");
        var dispatcher = Dispatcher(new RenameTypeEventHandler());
        UIApplication.Current = null;   // Revit busy: raised events wait for it

        // Both requests are raised while no UIApplication is current, so neither runs yet; sending
        // two before RunPending checks that the second raise does not lose the first request.
        var first = dispatcher.DispatchAsync<RenameTypeRequest, RenameTypeResult>(new RenameTypeRequest { TypeId = types[0].Id.Value, NewName = "A1" });
        var second = dispatcher.DispatchAsync<RenameTypeRequest, RenameTypeResult>(new RenameTypeRequest { TypeId = types[1].Id.Value, NewName = "B1" });
        // Runs the pending external events against the session's UIApplication, which completes
        // both tasks.
        ExternalEvent.RunPending(s.UiApp);

        Assert.True((await first).Success);
        Assert.True((await second).Success);
        // The types array holds the same FamilySymbol objects the handler renamed, so their names
        // show the change.
        Assert.Equal(new[] { "A1", "B1" }, types.Select(t => t.Name));
    }

    [Fact]
    public async Task Reload_from_library_replaces_only_families_found_in_the_folder()
    {
        var s = new RevitSession();
        s.AddFamily("Desk", "Furniture", "Desk");
        s.AddFamily("Lamp", "Lighting Fixtures", "Lamp");
        var folder = Directory.CreateTempSubdirectory("sb-reload-").FullName;
        // Desk.rfa sits in a subfolder, so the reload has to search below the top folder to find
        // it.
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "Desk.rfa"), "rfa");

        var svc = FamilyService(out _);
        var result = await svc.ReloadFromLibraryAsync(folder);

        // Desk is found and replaced; Lamp has no file in the folder and is neither replaced nor
        // counted as failed.
        Assert.Equal(1, result.Replaced);
        Assert.Equal(0, result.Failed);
        var desk = s.Doc.Elements.OfType<Autodesk.Revit.DB.Family>().Single(f => f.Name == "Desk");
        Assert.Equal(Path.Combine(folder, "sub", "Desk.rfa"), desk.SourcePath);
        // Lamp keeps a null SourcePath because nothing reloaded it.
        Assert.Null(s.Doc.Elements.OfType<Autodesk.Revit.DB.Family>().Single(f => f.Name == "Lamp").SourcePath);
    }

    [Fact]
    public async Task A_downloaded_file_loads_under_its_family_name_and_a_refused_overwrite_is_a_cancel()
    {
        var s = new RevitSession();
        var dir = Directory.CreateTempSubdirectory("sb-load-").FullName;
        var cacheFile = Path.Combine(dir, "3f2a9c.rfa");   // a download cache file, named by id
        File.WriteAllText(cacheFile, "rfa");
        var cache = new LoadedFamilyCacheService();
        var load = new SmartLoadService(Dispatcher(new LoadFamilyEventHandler(), new CheckFamilyStatusEventHandler(),
            new PlaceInstanceEventHandler(), new OpenExternalFamilyEventHandler()), cache);

        // The third argument names the family: the loaded family is called Bench, not after the
        // cache file name.
        var first = await load.LoadFamilyAsync(new FamilyLoadRequest(cacheFile, false, "Bench"));
        Assert.True(first.Success);
        var type = Assert.IsType<Autodesk.Revit.DB.FamilySymbol>(s.Doc.GetElement(new Autodesk.Revit.DB.ElementId(first.TypeId)));
        Assert.Equal("Bench", type.Family.Name);
        // The status check gets a path named after the family rather than the cache file, and
        // still reports the loaded family as the same version.
        Assert.Equal(FamilyLoadStatus.LoadedSameVersion, await load.CheckStatusAsync(Path.Combine(dir, "Bench.rfa")));

        // The No answers the overwrite prompt of the second load, which must report Cancelled
        // rather than a plain failure.
        TaskDialog.NextResults.Enqueue(TaskDialogResult.No);
        var again = await load.LoadFamilyAsync(new FamilyLoadRequest(cacheFile, false, "Bench"));
        Assert.False(again.Success);
        Assert.True(again.Cancelled);
    }

    [Fact]
    public async Task A_source_project_is_read_in_the_background_and_a_newer_one_is_refused()
    {
        var s = new RevitSession();
        var dir = Directory.CreateTempSubdirectory("sb-source-").FullName;
        var source = Path.Combine(dir, "Tower.rvt");
        // The 2099 suffix in this name is what the reader reports as FileVersion; the file content
        // is the same as the source file's.
        var newer = Path.Combine(dir, "Tower_2099.rvt");
        File.WriteAllText(source, "rvt");
        File.WriteAllText(newer, "rvt");
        bool scopeSeen = false;
        s.App.DocumentOpened += (_, e) =>
        {
            // Records whether SourceReadScope was active while the document opened, to prove the
            // reader sets it during the read.
            scopeSeen = SourceReadScope.IsActive;
            var fam = e.Document.AddElement(new Autodesk.Revit.DB.Family { Name = "Column", FamilyCategory = new Autodesk.Revit.DB.Category("Structural Columns") });
            e.Document.AddElement(new Autodesk.Revit.DB.FamilySymbol { Name = "C1", Family = fam });
        };
        var reader = new global::SmartBrowse.Services.ProjectReader.ProjectFileReaderService(
            Dispatcher(new OpenSourceProjectEventHandler()), new LoggerConfiguration().CreateLogger());

        var ok = await reader.ReadFamiliesAsync(source);
        Assert.Equal(ProjectReadOutcome.Success, ok.Status);
        Assert.True(scopeSeen);
        // The scope is cleared again once the read returns.
        Assert.False(SourceReadScope.IsActive);
        var col = Assert.Single(ok.Families);
        // Structural Columns is read as the Structure discipline; the single type C1 gives a
        // TypeCount of 1.
        Assert.Equal(("Column", source, Discipline.Structure, 1), (col.Name, col.SourcePath, col.Discipline, col.TypeCount));

        var refused = await reader.ReadFamiliesAsync(newer);
        Assert.Equal(ProjectReadOutcome.VersionTooHigh, refused.Status);
        Assert.Equal("2099", refused.FileVersion);
    }
}
