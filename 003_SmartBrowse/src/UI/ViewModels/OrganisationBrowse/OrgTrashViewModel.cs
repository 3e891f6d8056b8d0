using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Views.Dialogs;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>View-model du drilldown « Corbeille » du scope Organisation.</summary>
public partial class OrgTrashViewModel : ObservableObject
{
    private readonly IOrgBrowseSource _source;
    private readonly Func<IOrgLibraryClient?> _libGetter;
    private readonly Func<Task> _onChanged;
    private readonly Func<bool> _canPurgeGetter;

    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Getter du droit « supprimer définitivement » (q12 défense en
    /// profondeur — <c>DalrebexOrgLibraryClient.CanPurge()</c>). Recalculé à
    /// la demande pour refléter un changement de droits en cours de session.
    /// </summary>
    public bool CanPurge => _canPurgeGetter?.Invoke() ?? false;

    /// <summary>
    /// Re-notifie la propriété calculée <see cref="CanPurge"/> après
    /// un reload de permissions (<c>OrganisationScopeViewModel.PermissionsSyncedAsync</c>) —
    /// sinon l'état figé au chargement initial reste affiché tant qu'on ne
    /// reload pas la corbeille.
    /// </summary>
    public void RefreshPermissions() => OnPropertyChanged(nameof(CanPurge));

    public ObservableCollection<TrashItem> Items { get; } = new();
    public string CountText => string.Format(LocalizationService.GetString("Org_TrashCount"), Items.Count);

    public OrgTrashViewModel(
        IOrgBrowseSource source,
        Func<IOrgLibraryClient?> libGetter,
        Func<Task> onChanged,
        Func<bool> canPurgeGetter)
    {
        _source = source;
        _libGetter = libGetter;
        _onChanged = onChanged;
        _canPurgeGetter = canPurgeGetter;
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CountText));
    }

    public async Task LoadAsync()
    {
        // With no library client the trash simply stays as it was; the spinner is never shown and
        // no thumbnails are fetched.
        if (_libGetter() is null) return; // sans cloud, corbeille vide bienveillante
        IsLoading = true;
        try
        {
            var snap = await _source.GetTrashAsync().ConfigureAwait(true);
            // Cleared only after the fetch succeeds, so a failed load keeps the previous rows
            // instead of emptying the list.
            Items.Clear();
            foreach (var f in snap.Folders ?? new List<OrgFolder>())
                Items.Add(new TrashItem { Id = f.Id, Name = f.Name, IsFolder = true, DateText = FormatDate(f.DeletedAt) });
            // A component's date falls back to CreatedAt when UpdatedAt is unset; when both are
            // unset it shows a dash.
            foreach (var fam in snap.Families ?? new List<CloudFamily>())
                Items.Add(new TrashItem { Id = fam.Id, Name = fam.Name, IsFolder = false,
                                          DateText = FormatDate(fam.UpdatedAt != default ? fam.UpdatedAt : fam.CreatedAt),
                                          ThumbnailUrl = fam.ThumbnailUrl });
        }
        catch (Exception ex) { Log.Error(ex, "Trash load failed"); }
        finally { IsLoading = false; }
        // Fire and forget: runs even after a failed load, and any failure per item is logged
        // inside, so the discarded task never faults.
        _ = LoadThumbnailsAsync(); // Miniatures asynchrones — ne bloque pas le chargement
    }

    private static string FormatDate(DateTime? d)
        => d is { } v && v != default ? v.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture) : "—";

    private static readonly System.Net.Http.HttpClient Http = new();

    /// <summary>
    /// Télécharge les miniatures des items corbeille — même pattern que la
    /// Boutique (<c>CatalogViewModel.LoadThumbnailsAsync</c>).
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        // Iterates a copy because a restore, purge or reload can change Items while a download is
        // awaited.
        foreach (var item in Items.ToList())
        {
            if (item.IsFolder) continue; // les dossiers gardent le glyphe
            // Cached previews are reused across reloads, keyed by id; items with an empty id are
            // never cached.
            if (!string.IsNullOrEmpty(item.Id) && _thumbCache.TryGetValue(item.Id, out var cached))
                { item.Preview = cached; continue; }
            if (string.IsNullOrEmpty(item.ThumbnailUrl)) continue;
            try
            {
                var bytes = await Http.GetByteArrayAsync(item.ThumbnailUrl).ConfigureAwait(true);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using var ms = new System.IO.MemoryStream(bytes);
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is what allows the
                // MemoryStream to be disposed at the end of this iteration.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                // Decoding at 60 pixels wide keeps memory small; height follows the source aspect
                // ratio.
                bmp.DecodePixelWidth = 60; // 30px logique × DPI 2 — carré petit comme l'IMG
                bmp.EndInit();
                // Frozen so the bitmap is immutable and can be shared through the cache by several
                // rows.
                bmp.Freeze();
                item.Preview = bmp;
                if (!string.IsNullOrEmpty(item.Id)) _thumbCache[item.Id] = bmp;
            }
            catch (Exception ex) { Log.Debug(ex, "Trash: thumbnail download failed for {Id}", item.Id); }
        }
    }

    // Cache des miniatures déjà téléchargées, par identifiant.
    private readonly Dictionary<string, System.Windows.Media.ImageSource> _thumbCache = new();

    /// <summary>Sélection exclusive des lignes — le clic casette est capté en aperçu (code-behind).</summary>
    public void Select(TrashItem? item)
    {
        if (item is null) return;
        // Exactly one row ends up selected; a null item leaves the current selection untouched.
        foreach (var i in Items) i.IsSelected = i == item;
    }
    [RelayCommand]
    private async Task Restore(TrashItem? item)
    {
        if (item is null) return;
        var lib = _libGetter();
        if (lib is null) return;
        try
        {
            if (item.IsFolder) await lib.RestoreFolderAsync(item.Id).ConfigureAwait(true);
            else await lib.RestoreFamilyAsync(item.Id).ConfigureAwait(true);
            // Famille restaurée → elle revient dans parent→leaf : recharger
            // TOUT (famille ET arbre) pour qu'elle retrouve son dossier dans
            // les deux onglets. Dossier restauré : ses sous-items sont restaurés
            // en cascade aussi (RPC) — même logique.
            if (item.IsFolder) await LoadAsync().ConfigureAwait(true);   // Reload trash (folder only)
            else Items.Remove(item);  // Pas de reload pour Famille
            // Runs only when the restore succeeded; on failure the row stays and the browse views
            // are not refreshed.
            await _onChanged().ConfigureAwait(true);
        }
        catch (Exception ex) { Log.Error(ex, "Restore failed"); }
    }

    [RelayCommand]
    private async Task Purge(TrashItem? item)
    {
        if (item is null) return;
        var lib = _libGetter();
        if (lib is null) return;
        if (!SmartBrowse.Views.Dialogs.ConfirmDialog.Confirm(
                LocalizationService.GetString("Org_PurgeForever"),
                string.Format(LocalizationService.GetString("Org_PurgeOneMsg"), item.Name))) return;
        try
        {
            if (item.IsFolder)
            {
                // Reload complet : il reflète le serveur.
                await lib.PurgeFolderAsync(item.Id).ConfigureAwait(true);
                // Purging a folder can remove other trash rows, so the list is rebuilt from the
                // server rather than edited.
                await LoadAsync().ConfigureAwait(true);
            }
            else
            {
                await lib.PurgeFamilyAsync(item.Id).ConfigureAwait(true);
                Items.Remove(item);
            }
        }
        catch (Exception ex) { Log.Error(ex, "Purge failed"); }
    }

    [RelayCommand]
    private async Task RestoreAll()
    {
        var lib = _libGetter();
        // An empty list or a missing client means nothing to send, so no request is made.
        if (lib is null || Items.Count == 0) return;
        IsLoading = true;
        try
        {
            // Snapshot : iterer une copie pour pouvoir vider Items entre deux.
            var snapshot = Items.ToList();
            // Dossiers d'abord.
            foreach (var it in snapshot.Where(i => i.IsFolder))
            {
                // Each item fails independently: one error is logged and the loop continues with
                // the rest.
                try { await lib.RestoreFolderAsync(it.Id).ConfigureAwait(true); }
                catch (Exception ex) { Log.Warning(ex, "RestoreAll: folder {Id}", it.Id); }
            }
            // Famille : restore directement côté serveur.
            foreach (var it in snapshot.Where(i => !i.IsFolder))
            {
                try { await lib.RestoreFamilyAsync(it.Id).ConfigureAwait(true); }
                catch (Exception ex) { Log.Warning(ex, "RestoreAll: family {Id}", it.Id); }
            }
        }
        finally { IsLoading = false; }
        // Apply server changes locally (families + folders).
        await LoadAsync().ConfigureAwait(true);   // Reload trash
        await _onChanged().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PurgeAll()
    {
        var lib = _libGetter();
        if (lib is null || Items.Count == 0) return;
        if (!ConfirmDialog.Confirm(
                LocalizationService.GetString("Org_EmptyTrash"),
                string.Format(LocalizationService.GetString("Org_PurgeAllMsg"), Items.Count))) return;
        IsLoading = true;
        try
        {
            // Folders are purged first; components already removed with their folder can then fail
            // and are only logged.
            var snapshot = Items.ToList();   // snapshot — Items peut muter pendant la boucle
            foreach (var it in snapshot.Where(i => i.IsFolder))
            {
                try { await lib.PurgeFolderAsync(it.Id).ConfigureAwait(true); }
                catch (Exception ex) { Log.Warning(ex, "PurgeAll: folder {Id}", it.Id); }
            }
            foreach (var it in snapshot.Where(i => !i.IsFolder))
            {
                try { await lib.PurgeFamilyAsync(it.Id).ConfigureAwait(true); }
                catch (Exception ex) { Log.Warning(ex, "PurgeAll: family {Id}", it.Id); }
            }
        }
        finally { IsLoading = false; }
        // Les familles purgées ne partent PAS avec RefreshBrowseAsync (pull delta
        // qui ne voit jamais la suppression serveur) — reload complet obligatoire.
        await LoadAsync().ConfigureAwait(true);
        // Runs even if every purge failed, since per-item errors are swallowed above.
        await _onChanged().ConfigureAwait(true);
    }
}

public partial class TrashItem : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public string DateText { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;

    /// <summary>Miniature — notifie hasPreview + glyphe-placeholder en cascade.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPreview), nameof(ShowPlaceholderGlyph))]
    private System.Windows.Media.ImageSource? _preview;

    /// <summary>Ligne sélectionnée (accent — même code que l'IMG).</summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>Miniature IMG présente — remplace le glyphe casette.</summary>
    public bool HasPreview => Preview is not null;
    /// <summary>
    /// Folders always show the folder glyph; they never receive a preview.
    /// </summary>
    public bool ShowFolderGlyph => IsFolder;                 // dossier : casette comme l'arbre
    /// <summary>
    /// The placeholder shows for components until a preview arrives, and stays if the download
    /// fails or there is no URL.
    /// </summary>
    public bool ShowPlaceholderGlyph => !IsFolder && Preview is null;
}
