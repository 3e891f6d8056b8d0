/*
 * Serves a fixed in-memory set of loaded families through IInternalFamiliesDataSource, so the
 * Internal Families window can run without a Revit document. GetLoadedFamiliesAsync builds every
 * record through Make, which derives per-type rows from SynthesizeTypes and a frozen preview from
 * LoadThumb. RefreshAsync simply rebuilds the same list. The command and mutation methods complete
 * at once with success results and change nothing, so a later refresh shows the original data
 * again.
 */
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Revit;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Canned in-model library for the Internal Families window — design-time only
/// (no Revit document). Structure, MEP and architecture families, some of them unused,
/// with synthesized types. Thumbnails come from <c>UI/Resources/MockThumbs</c>.
/// </summary>
public sealed class MockInternalFamiliesDataSource : IInternalFamiliesDataSource
{
    public string ActiveDocumentName => "projet actif";
    public string RevitVersion => "Revit 2024";
    public event EventHandler<FamilyTypesChangedEventArgs>? FamilyChanged;

    /// <summary>
    /// A new list of new records is built on each call, so separate calls never share instances.
    /// Entries with a null thumb key get no preview, and entries with zero instances get types that
    /// all have zero instances.
    /// </summary>
    public Task<IReadOnlyList<LoadedFamilyRecord>> GetLoadedFamiliesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<LoadedFamilyRecord>>(new List<LoadedFamilyRecord>
        {
            Make(1, "Réservation rectangulaire", "Generic Models", Discipline.Structure, 247, 4, null),
            Make(2, "Réservation circulaire",   "Generic Models", Discipline.Structure, 89, 2, null),
            Make(3, "Trémie escalier",          "Generic Models", Discipline.Structure, 12, 1, "deck"),
            Make(4, "Réservation gaine",        "Generic Models", Discipline.Structure, 0, 1, null),
            Make(5, "CTA toiture",              "Mech. Equipment", Discipline.Mep, 8, 3, "evier"),
            Make(6, "Ventilo-convecteur",       "Mech. Equipment", Discipline.Mep, 156, 6, "lavabo"),
            Make(7, "Groupe froid",             "Mech. Equipment", Discipline.Mep, 4, 2, "wc"),
            Make(8,  "Porte simple",            "Doors", Discipline.Architecture, 312, 8, "door1"),
            Make(9,  "Porte double",            "Doors", Discipline.Architecture, 67, 4, "door2"),
            // Unused in this project.
            Make(10, "Porte coupe-feu",         "Doors", Discipline.Architecture, 0, 2, "door3"),
        });

    public Task<IReadOnlyList<LoadedFamilyRecord>> RefreshAsync(CancellationToken ct = default) => GetLoadedFamiliesAsync(ct);
    public Task OpenTypePropertiesAsync(long typeId, CancellationToken ct = default) => Task.CompletedTask;
    public Task PlaceInstanceAsync(long typeId, CancellationToken ct = default) => Task.CompletedTask;

    // Mutations: the mock just acknowledges.
    public Task<FamilyTypeRecord> DuplicateTypeAsync(long typeId, CancellationToken ct = default) =>
        Task.FromResult(new FamilyTypeRecord { TypeId = typeId * 10 + 9, Name = "Nouveau type (Copie)", InstanceCount = 0, IsLoadedInRevit = true });
    public Task<TypeOperationResult> RenameTypeAsync(long typeId, string newName, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(1));
    public Task<TypeOperationResult> DeleteTypeAsync(long typeId, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(1));
    public Task<TypeOperationResult> RenameFamilyAsync(long familyId, string newName, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(1));
    public Task<FamilySaveResult> SaveFamilyAsync(long familyId, CancellationToken ct = default) =>
        Task.FromResult(new FamilySaveResult { Success = true });
    public Task<TypeOperationResult> EditFamilyAsync(long familyId, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(1));
    public Task<TypeOperationResult> DeleteFamilyAsync(long familyId, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(1));
    /// <summary>
    /// Reports the number of ids passed as the affected count, or zero when the list is null.
    /// </summary>
    public Task<TypeOperationResult> PurgeFamiliesAsync(IReadOnlyList<long> familyIds, CancellationToken ct = default) =>
        Task.FromResult(TypeOperationResult.Ok(familyIds?.Count ?? 0));
    public Task<ReloadFromLibraryResult> ReloadFromLibraryAsync(string folderPath, CancellationToken ct = default) =>
        Task.FromResult(new ReloadFromLibraryResult { Success = true });

    /// <summary>
    /// Every record is marked editable, and its type rows and preview come only from the id, name,
    /// instance total, type count and thumb key passed in.
    /// </summary>
    private static LoadedFamilyRecord Make(long id, string name, string category, Discipline disc, int instances, int typeCount, string? thumb) =>
        new()
        {
            FamilyId = id, Name = name, Category = category, Discipline = disc,
            InstanceCount = instances, TypeCount = typeCount, IsEditable = true,
            Types = SynthesizeTypes(id, name, instances, typeCount),
            Preview = LoadThumb(thumb),
        };

    /// <summary>
    /// Splits the instance total evenly over the types and gives the remainder to the last one, so
    /// 247 instances over 4 types gives 61, 61, 61 and 64. Type ids are the family id times 100
    /// plus a 1-based index, so family 1 gets 101 to 104. Names append a letter counting up from A.
    /// </summary>
    internal static IReadOnlyList<FamilyTypeRecord> SynthesizeTypes(long familyId, string name, int totalInstances, int typeCount)
    {
        var list = new List<FamilyTypeRecord>();
        // Zero or negative type counts yield an empty list, which also keeps the division below
        // from dividing by zero.
        if (typeCount <= 0) return list;
        int baseEach = totalInstances / typeCount;
        for (int i = 0; i < typeCount; i++)
        {
            int count = i == typeCount - 1 ? totalInstances - (baseEach * (typeCount - 1)) : baseEach;
            list.Add(new FamilyTypeRecord
            {
                TypeId = familyId * 100 + i + 1,
                Name = $"{name} {(char)('A' + i)}",
                InstanceCount = count,
                IsLoadedInRevit = true,
            });
        }
        return list;
    }

    /// <summary>
    /// Resolves the key to a PNG packed into the assembly's MockThumbs resources. A null or empty
    /// key, or any exception while creating the image, returns null, so the caller just shows no
    /// preview.
    /// </summary>
    internal static BitmapSource? LoadThumb(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            var bmp = new BitmapImage(new Uri($"pack://application:,,,/SmartBrowse;component/UI/Resources/MockThumbs/{key}.png"));
            // Freezing makes the bitmap read-only, which lets WPF use it from threads other than
            // the one that created it.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
