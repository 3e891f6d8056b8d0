/*
 * Builds a temporary library with one family file at the root and one in a subfolder. It points
 * the per-user config at a fresh temporary folder through XDG_CONFIG_HOME, so each run starts with
 * an empty settings store. The test then adds the folder as a source, lists it, and extracts one
 * file's details through the Revit event dispatcher. Dispose puts the previous environment value
 * back.
 */
using Serilog;
using SmartBrowse.EventHandlers;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Config;
using SmartBrowse.Services.Revit;

namespace Lordador.Tests.SmartBrowse;

/// <summary>
/// The Asset Browser's library: a folder is indexed into the per-user store, listed, and a file's
/// details are read lazily through Revit (part atom) and kept in the index.
/// </summary>
[Collection("SmartBrowseRevit")]
public sealed class AssetLibraryTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor body changes the variable, so Dispose can restore it; it is
    /// null when the variable was unset.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AssetLibraryTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sb-appdata-").FullName);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);

    [Fact]
    public async Task A_library_folder_is_indexed_and_a_file_is_read_through_revit_on_demand()
    {
        _ = new RevitSession();
        var lib = Directory.CreateTempSubdirectory("sb-lib-").FullName;
        Directory.CreateDirectory(Path.Combine(lib, "Doors"));
        File.WriteAllText(Path.Combine(lib, "Doors", "Door_2023.rfa"), "rfa");
        File.WriteAllText(Path.Combine(lib, "Desk.rfa"), "rfa");
        var log = new LoggerConfiguration().CreateLogger();
        var dispatcher = new ExternalEventDispatcher(new IRevitEventHandler[] { new ExtractLibraryMetadataEventHandler() }, log);
        var library = new AssetLibrarySource(new SettingsService(log), new LibraryMetadataService(dispatcher));

        var added = await library.AddSourceAsync(lib);

        // Both .rfa files are counted, including the one inside Doors, so indexing descends into
        // subfolders.
        Assert.Equal((true, 2), (added.Success, added.FamilyCount));
        var door = (await library.GetAssetsAsync()).Single(a => a.Name == "Door_2023");
        // Listing alone does not extract anything: the entry shows its folder relative to the
        // library root and is not yet extracted.
        Assert.Equal(("Doors", false), (door.RelativeFolder, door.IsExtracted));

        Assert.True(await library.ExtractFileAsync(door));
        var reread = (await library.GetAssetsAsync()).Single(a => a.Name == "Door_2023");
        // A fresh listing after extraction shows the year, so the extracted details are kept in
        // the index and not only on the object that was passed in.
        Assert.Equal((true, "2023"), (reread.IsExtracted, reread.RevitVersion));
    }
}
