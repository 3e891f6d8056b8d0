/*
 * Serves a fixed in-memory catalogue through IAssetLibrarySource without touching disk or network:
 * 16 asset records spread over three library sources. The mutation methods succeed at once with
 * zero counts and change no stored state. The one exception is ExtractFileAsync, which flags the
 * record passed in. Each GetAssetsAsync call builds fresh records through Make, which derives the
 * source display name from the id and takes type lists and thumbnails from
 * MockInternalFamiliesDataSource helpers.
 */
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Mocks inline pour ancien contrat <see cref="IAssetLibrarySource"/> (recherche locale).
/// Conservé comme fixture de dev / tests ponctuels.
/// </summary>
public sealed class MockAssetLibrarySource : IAssetLibrarySource
{
    /// <summary>
    /// The accessors are empty, so handlers added here are discarded and the event is never raised.
    /// </summary>
    public event EventHandler? SourcesChanged { add { } remove { } }

    /// <summary>
    /// Reports success with source id "mock" and zero counts whatever the folder path is; nothing
    /// is stored, so GetSourcesAsync still returns the same three sources.
    /// </summary>
    public Task<SourceMutationResult> AddSourceAsync(string folderPath, CancellationToken ct = default) =>
        Task.FromResult(SourceMutationResult.Ok("mock", 0, 0));

    /// <summary>
    /// Echoes the given id back with zero counts and does no lookup, so unknown ids also succeed.
    /// </summary>
    public Task<SourceMutationResult> ReindexSourceAsync(string sourceId, CancellationToken ct = default) =>
        Task.FromResult(SourceMutationResult.Ok(sourceId, 0, 0));

    public Task RemoveSourceAsync(string sourceId, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Always reports true and keeps no toggle state.
    /// </summary>
    public Task<bool> ToggleSourceAsync(string sourceId, CancellationToken ct = default) => Task.FromResult(true);

    public Task<bool> ExtractFileAsync(AssetRecord record, CancellationToken ct = default)
    {
        // Marks the caller's own record as extracted; a null record is skipped, but the result is
        // still true.
        if (record is not null) record.IsExtracted = true;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Fixed string; the %APPDATA% token is returned as written, not expanded.
    /// </summary>
    public string GetCacheDirectory() => @"%APPDATA%\Lordador\SmartBrowse\index";

    public long GetCacheSizeBytes() => 0;

    public Task ClearIndexCacheAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Builds a new list of 16 records on every call, so a change such as IsExtracted made on an
    /// earlier result does not show up here. Source ids are only office and eltelor, matching
    /// GetSourcesAsync.
    /// </summary>
    public Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AssetRecord>>(new List<AssetRecord>
        {
            Make(1, "Linteau béton", "Structural Framing", Discipline.Structure, "office", "2024", 3, 1.3, null),
            Make(2, "Poutre IPE", "Structural Framing", Discipline.Structure, "office", "2024", 6, 2.1, "deck"),
            Make(3, "Poteau circulaire BA", "Structural Columns", Discipline.Structure, "office", "2023", 4, 1.0, null),
            Make(4, "Poteau métallique HEA", "Structural Columns", Discipline.Structure, "eltelor", "2024", 5, 1.4, null),
            Make(5, "Réservation rectangulaire", "Generic Models", Discipline.Structure, "office", "2024", 4, 0.7, null),
            Make(6, "Trémie technique", "Generic Models", Discipline.Structure, "eltelor", "2022", 1, 0.6, null),
            Make(7, "CTA toiture", "Mechanical Equipment", Discipline.Mep, "office", "2025", 3, 3.2, "evier"),
            Make(8, "Ventilo-convecteur", "Mechanical Equipment", Discipline.Mep, "office", "2024", 6, 2.4, "lavabo"),
            Make(9, "Diffuseur d'air", "Air Terminals", Discipline.Mep, "eltelor", "2023", 4, 0.9, null),
            Make(10, "Sanitaire collectif", "Plumbing Fixtures", Discipline.Mep, "office", "2024", 8, 1.8, "wc"),
            Make(11, "Porte simple", "Doors", Discipline.Architecture, "office", "2024", 8, 1.1, "door1"),
            Make(12, "Porte coupe-feu", "Doors", Discipline.Architecture, "eltelor", "2025", 2, 0.9, "door3"),
            Make(13, "Fenêtre 2 vantaux", "Windows", Discipline.Architecture, "office", "2023", 5, 1.5, "window1"),
            Make(14, "Mobilier bureau", "Furniture", Discipline.Architecture, "office", "2024", 5, 2.0, null),
            Make(15, "Luminaire LED", "Lighting Fixtures", Discipline.Mep, "eltelor", "2022", 3, 0.8, null),
            Make(16, "Symbole annotation", "Generic Annotations", Discipline.Generic, "eltelor", "2024", 2, 0.2, null),
        });

    /// <summary>
    /// Three fixed sources with priorities 0 to 2; nas is the one marked offline and disabled with
    /// zero families, and no asset in GetAssetsAsync refers to it.
    /// </summary>
    public Task<IReadOnlyList<LibrarySource>> GetSourcesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<LibrarySource>>(new List<LibrarySource>
        {
            new() { Id = "office", Name = "Office Library", RootPath = @"\\SERVER\Library", SourceType = LibrarySourceType.Network, FamilyCount = 2847, IsOnline = true, Priority = 0 },
            new() { Id = "eltelor", Name = "Lordador STD", RootPath = @"C:\Lordador\Library", SourceType = LibrarySourceType.Local, FamilyCount = 487, IsOnline = true, Priority = 1 },
            new() { Id = "nas", Name = "Partner Archive", RootPath = @"\\NAS\Partner\Bibliothèque", SourceType = LibrarySourceType.Network, FamilyCount = 0, IsOnline = false, IsEnabled = false, Priority = 2 },
        });

    /// <summary>
    /// Any id other than "office" or "eltelor" falls back to "Partner Archive".
    /// </summary>
    private static string SourceDisplayName(string sourceId) => sourceId switch
    {
        "office" => "Office Library",
        "eltelor" => "Lordador STD",
        _ => "Partner Archive",
    };

    /// <summary>
    /// Example: Make(4, "Poteau métallique HEA", ..., "eltelor", "2024", 5, 1.4, null) gives Id
    /// "asset-4", SourceName "Lordador STD", and "2024" for both RevitVersion and MinRevitVersion.
    /// IndexedAt and LastModified take the local time at each call. Types and Preview come from
    /// MockInternalFamiliesDataSource helpers given the numeric id, the name, the type count and
    /// the thumb key; a null key is passed through unchanged.
    /// </summary>
    private static AssetRecord Make(long id, string name, string category, Discipline disc, string sourceId, string version,
        int typeCount, double sizeMb, string? thumb) => new()
        {
            Id = $"asset-{id}",
            SourceId = sourceId,
            SourceName = SourceDisplayName(sourceId),
            Name = name,
            DisplayName = name,
            Category = category,
            Discipline = disc,
            RevitVersion = version,
            MinRevitVersion = version,
            FileSizeMb = sizeMb,
            IsFavorite = false,
            IndexedAt = DateTime.Now,
            LastModified = DateTime.Now,
            Types = MockInternalFamiliesDataSource.SynthesizeTypes(id, name, 0, typeCount),
            Preview = MockInternalFamiliesDataSource.LoadThumb(thumb),
        };
}
