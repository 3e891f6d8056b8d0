/*
 * Drives the loaded-families browse tab. Family records from the data source are grouped into
 * alphabetically ordered category card groups, and two sidebar filter lists (category and instance
 * usage) take their counts from the same records. Changing a filter or the search text only
 * recomputes card and group visibility in place; it does not rebuild the groups. Selecting a card
 * fills the detail panel with its type rows. Family and type commands call the data source, and on
 * success they patch the in-memory records and refresh the affected cards and rows. Family change
 * events are marshalled onto the dispatcher captured at construction before they touch bound
 * collections.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

public partial class BrowseSectionViewModel : LocalizedSectionViewModel
{
    // Capacidade default — sidebar fica compacta. "Show more" expande.
    private const int TopCategoryCount = 15;

    /// <summary>
    /// Sentinela que carrega um item "Show more / Show less" no lugar
    /// de um filtro real de categoria. Reconhecido em SelectCategory.
    /// </summary>
    private static readonly object ExpandCategoriesMarker = new();

    /// <summary>
    /// Source of every record and target of every family and type operation; its FamilyChanged
    /// event is subscribed in the constructor.
    /// </summary>
    private readonly IInternalFamiliesDataSource _dataSource;
    /// <summary>
    /// Optional. Rename and delete commands return at once when it is null, and other commands only
    /// skip showing their error message.
    /// </summary>
    private readonly IDialogService? _dialog;
    // Dispatcher da UI capturado na construção — as mudanças de família
    // chegam por evento (de onde quer seja) e viram coleções bound na thread
    // da UI.
    private readonly Dispatcher? _uiDispatcher;
        /// <summary>
        /// Record list from which groups, filter counts and TotalFamilies are all derived. SetData
        /// replaces it wholesale and RemoveFamily replaces it with a filtered copy; it is never
        /// left null.
        /// </summary>
        private IReadOnlyList<LoadedFamilyRecord> _allFamilies = Array.Empty<LoadedFamilyRecord>();

    // Category rows + instance-count rows.
    public IReadOnlyList<FilterItem> CategoryRows { get; private set; } = Array.Empty<FilterItem>();
    /// <summary>
    /// Both row lists are replaced with new instances on every BuildFilters, so a row's IsActive
    /// reflects the selection state at the moment of the rebuild.
    /// </summary>
    public IReadOnlyList<FilterItem> InstanceRows { get; private set; } = Array.Empty<FilterItem>();

    /// <summary>
    /// Filtros aplicados.
    /// Atualizados em SelectCategory/SelectInstance.
    /// </summary>
    private object? _selCategoryKey;
    /// <summary>
    /// A null _selCategoryKey means no category filter; otherwise it holds a category name string.
    /// _selInstance starts at All, so every family passes until another row is chosen.
    /// </summary>
    private InstanceFilterKind _selInstance = InstanceFilterKind.All;
    /// <summary>
    /// Toggled only by the expand marker row; it decides whether BuildFilters caps the category
    /// list at TopCategoryCount.
    /// </summary>
    private bool _categoriesExpanded;

    /// <summary>
    /// Cards agrupados por categoria, em ordem alfabética.
    /// </summary>
    public ObservableCollection<CardGroupViewModel<InternalFamilyCardViewModel>> Groups { get; } = new();

    /// <summary>
    /// The generated change hook reruns ApplyFilters over every card on each edit.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Grid mode is the default, so IsListView starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isGridView = true;

    /// <summary>
    /// Written only by ApplyFilters. ResultCountText is computed, so it is raised manually after
    /// each filter pass and after a localization rebuild.
    /// </summary>
    private int _resultCount;
    public string ResultCountText => LF("Browse_ResultsCount", _resultCount);
    /// <summary>
    /// Setting IsListView writes IsGridView, and OnIsGridViewChanged then raises the IsListView
    /// notification.
    /// </summary>
    public bool IsListView { get => !IsGridView; set => IsGridView = !value; }

    /// <summary>
    /// Shown as a loading overlay while LoadAsync fetches data.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Total de famílias carregadas no documento.
    /// </summary>
    public int TotalFamilies => _allFamilies.Count;

    /// <summary>Documento ativo.</summary>
    public string DocumentName => _dataSource.ActiveDocumentName;
    /// <summary>
    /// Both values are read live from the data source; SetData raises their notifications after
    /// each load.
    /// </summary>
    public string RevitVersion => _dataSource.RevitVersion;

    /// <summary>
    /// Família ativa — populada quando o usuário clica num card.
    /// </summary>
    [ObservableProperty]
    private InternalFamilyCardViewModel? _selectedFamily;

    /// <summary>Tipos da família ativa pra detail panel.</summary>
    public ObservableCollection<TypeRowViewModel> SelectedFamilyTypes { get; } = new();

    /// <summary>
    /// Target of the type panel and context-menu commands. RefreshSelectedTypes resets it whenever
    /// the rows are rebuilt.
    /// </summary>
    [ObservableProperty]
    private TypeRowViewModel? _selectedType;

    // Painel de propriedades: métricas pré-formatadas para o XAML.
    public string RpInstancesText =>
        SelectedFamily is { } f ? LF("Detail_InstancesValue", f.InstanceCount) : string.Empty;

    /// <summary>
    /// Empty when no family is selected. Like RpInstancesText, it is computed, so SelectFamily and
    /// RebuildLocalizedContent raise it explicitly.
    /// </summary>
    public string RpDisciplineText =>
        SelectedFamily is { } f ? DisciplineLabel(f.Model.Discipline) : string.Empty;

    /// <summary>Todas as famílias carregadas — snapshot para upload em lote.</summary>
    public IReadOnlyList<LoadedFamilyRecord> Families => _allFamilies;

    /// <summary>
    /// Raised after SetData and after RemoveFamily, once groups, filters and selection are
    /// consistent.
    /// </summary>
    public event EventHandler? DataLoaded;

    /// <summary>
    /// Design-time path: it uses the mock source and no dialog service, so dialog-dependent
    /// commands return early.
    /// </summary>
    public BrowseSectionViewModel() : this(new MockInternalFamiliesDataSource(), null)
    {
    }

    /// <summary>
    /// Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread, so the instance
    /// must be constructed on the UI thread for OnFamilyChanged marshalling to work. Filters are
    /// built over the empty list before loading starts.
    /// </summary>
    public BrowseSectionViewModel(IInternalFamiliesDataSource dataSource, IDialogService? dialog = null)
    {
        _dataSource = dataSource;
        _dialog = dialog;
        _uiDispatcher = Dispatcher.CurrentDispatcher;
        _dataSource.FamilyChanged += OnFamilyChanged;
        RebuildLocalizedContent();
        // Fire-and-forget. LoadAsync catches load failures itself, so nothing is observed here.
        _ = LoadAsync();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilters();

    partial void OnIsGridViewChanged(bool value) => OnPropertyChanged(nameof(IsListView));

    /// <summary>
    /// Filter row labels are localized strings, so the rows are rebuilt rather than relabelled. The
    /// computed texts are raised so the view re-reads them in the new culture.
    /// </summary>
    protected override void RebuildLocalizedContent()
    {
        BuildFilters();
        OnPropertyChanged(nameof(ResultCountText));
        OnPropertyChanged(nameof(RpInstancesText));
        OnPropertyChanged(nameof(RpDisciplineText));
    }

    [RelayCommand]
    private void SelectCategory(FilterItem? item)
    {
        // The expand or collapse marker only toggles the cap and rebuilds rows; the current
        // category filter and its active row are untouched. A null item or the All row (whose key
        // is null) clears the category filter.
        if (ReferenceEquals(item?.Key, ExpandCategoriesMarker))
        {
            _categoriesExpanded = !_categoriesExpanded;
            BuildFilters();
            return;
        }

        _selCategoryKey = item?.Key;
        SetActive(CategoryRows, item);
        ApplyFilters();
    }

    [RelayCommand]
    private void SelectInstance(FilterItem? item)
    {
        // A null item, or a key that is not an InstanceFilterKind, leaves _selInstance unchanged.
        // SetActive below still marks only that item.
        if (item?.Key is InstanceFilterKind kind)
            _selInstance = kind;

        SetActive(InstanceRows, item);
        ApplyFilters();
    }

    private static void SetActive(IReadOnlyList<FilterItem> list, FilterItem? item)
    {
        // Reference equality means an item from an earlier, replaced row list activates no row.
        foreach (var row in list)
            row.IsActive = ReferenceEquals(row, item);
    }

    [RelayCommand]
    private void SelectFamily(InternalFamilyCardViewModel? card)
    {
        try
        {
            // Flags are set on every card in every group, including hidden ones. This keeps
            // exactly one card, or none for a null card, marked as selected.
            foreach (var f in Groups.SelectMany(g => g.Cards))
                f.IsSelected = ReferenceEquals(f, card);

            SelectedFamily = card;
            // Type rows are rebuilt from the card's current model; a null card leaves the panel
            // empty. Exceptions are logged and not rethrown, because this also runs inside SetData
            // and RemoveFamily.
            SelectedFamilyTypes.Clear();
            if (card is not null)
                foreach (var type in card.Model.Types)
                    SelectedFamilyTypes.Add(new TypeRowViewModel(type));
            OnPropertyChanged(nameof(RpInstancesText));
            OnPropertyChanged(nameof(RpDisciplineText));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Families: card selection failed");
        }
    }

    /// <summary>
    /// Any discipline value not listed falls back to the generic label.
    /// </summary>
    private static string DisciplineLabel(Discipline d) => d switch
    {
        Discipline.Structure => L("Discipline_Structure"),
        Discipline.Mep => L("Discipline_Mep"),
        Discipline.Architecture => L("Discipline_Architecture"),
        Discipline.Annotation => L("Discipline_Annotation"),
        _ => L("Discipline_Generic"),
    };

    /// <summary>Pede ao host para exportar a aba Browse ao Dalrebex Browse.</summary>
    [RelayCommand]
    private void ShareToDalrebexBrowse()
    {
        // Does nothing when no host has subscribed to RequestPublish.
        RequestPublish?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? RequestPublish;

    // ----------------- Operações no modelo (painel/menu) -----------------

    [RelayCommand]
    private async Task RenameFamily()
    {
        // The selected card is captured before the dialog and the await, so the rename applies to
        // this card even if the selection changes meanwhile.
        var family = SelectedFamily;
        if (family is null || _dialog is null) return;

        try
        {
            // Names of all other cards, visible or filtered out, are handed to the rename dialog
            // alongside the current name.
            var existing = Groups.SelectMany(g => g.Cards)
                .Where(c => !ReferenceEquals(c, family))
                .Select(c => c.Name);
            var newName = _dialog.ShowRenameDialog(family.Name, existing);
            // A blank or unchanged name ends the command without calling the data source.
            if (string.IsNullOrWhiteSpace(newName) || newName == family.Name) return;

            var result = await _dataSource.RenameFamilyAsync(family.Model.FamilyId, newName);
            if (!result.Success)
            {
                _dialog.ShowError(L("Action_Rename"), result.Error);
                return;
            }

            // The model is updated only after the data source reports success. The card keeps its
            // position because group order is recomputed only by BuildGroups.
            family.Model.Name = newName;
            family.RaiseModelChanged();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: rename family failed");
            _dialog.ShowError(L("Action_Rename"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveFamily()
    {
        var family = SelectedFamily;
        if (family is null) return;

        try
        {
            var result = await _dataSource.SaveFamilyAsync(family.Model.FamilyId);
            // A cancelled save ends silently; only a failure that was not a cancellation shows an
            // error.
            if (!result.Success && !result.Cancelled)
                _dialog?.ShowError(L("Action_Save"), result.Error);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: save family failed");
            _dialog?.ShowError(L("Action_Save"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task EditFamily()
    {
        var family = SelectedFamily;
        if (family is null) return;

        try
        {
            var result = await _dataSource.EditFamilyAsync(family.Model.FamilyId);
            // Only a reported failure shows an error; a successful edit leaves the local records
            // as they are.
            if (!result.Success)
                _dialog?.ShowError(L("Action_EditFamily"), result.Error);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: edit family failed");
            _dialog?.ShowError(L("Action_EditFamily"), ex.Message);
        }
    }

    /// <summary>
    /// Apaga a família do PROJETO (Revit). Exige confirmação salvo preferência.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFromProject()
    {
        var family = SelectedFamily;
        if (family is null || _dialog is null) return;

        try
        {
            // When the preference is off, deletion proceeds without asking.
            if (InternalFamiliesPreferences.ConfirmBeforeDelete
                && !_dialog.ShowDeleteConfirmation(family.Name))
            {
                return;
            }

            var result = await _dataSource.DeleteFamilyAsync(family.Model.FamilyId);
            if (!result.Success)
            {
                _dialog.ShowError(L("Action_DeleteFromProject"), result.Error);
                return;
            }

            // Local removal happens only after the data source reports the family as deleted.
            RemoveFamily(family);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: delete family failed");
            _dialog.ShowError(L("Action_DeleteFromProject"), ex.Message);
        }
    }

    private void RemoveFamily(InternalFamilyCardViewModel family)
    {
        // Removes the family from the records and its card from its group, then recomputes
        // filters. It reselects the first visible card, or clears the panel when none remains
        // visible.
        var deletedId = family.Model.FamilyId;

        // Remove dos dados e do grupo do card.
        _allFamilies = _allFamilies.Where(f => f.FamilyId != deletedId).ToList();

        // The owning group is found by card reference; a group left with no cards is removed so no
        // empty header remains.
        var owner = Groups.FirstOrDefault(g => g.Cards.Contains(family));
        owner?.Cards.Remove(family);
        if (owner is not null && owner.Cards.Count == 0)
            Groups.Remove(owner);

        // BuildFilters must run before ApplyFilters so the sidebar counts drop the deleted family
        // before visibility and the result count are recomputed.
        BuildFilters();
        ApplyFilters();

        var next = Groups.Where(g => g.IsVisible).SelectMany(g => g.Cards)
            .FirstOrDefault(c => c.IsVisible);
        SelectFamily(next);

        OnPropertyChanged(nameof(TotalFamilies));
        DataLoaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Abre o dialog NATIVO de propriedades do tipo SELECIONADO.
    /// </summary>
    [RelayCommand]
    private async Task OpenTypeProperties()
    {
        // Type commands act on SelectedType and return silently when no type row is selected.
        var type = SelectedType;
        if (type is null) return;

        try
        {
            await _dataSource.OpenTypePropertiesAsync(type.Record.TypeId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: open type properties failed");
            _dialog?.ShowError(L("Section_Types"), ex.Message);
        }
    }

    // ----------------- Context menu dos tipos -----------------

    [RelayCommand]
    private async Task PlaceInstance()
    {
        var type = SelectedType;
        if (type is null) return;

        try
        {
            await _dataSource.PlaceInstanceAsync(type.Record.TypeId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: place instance failed");
            _dialog?.ShowError(L("ContextMenu_PlaceInstance"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task RenameType()
    {
        var type = SelectedType;
        if (type is null || _dialog is null) return;

        try
        {
            // Names of the other rows of the selected family are handed to the rename dialog.
            var existing = SelectedFamilyTypes.Where(t => !ReferenceEquals(t, type)).Select(t => t.Name);
            var newName = _dialog.ShowRenameDialog(type.Name, existing);
            if (string.IsNullOrWhiteSpace(newName) || newName == type.Name) return;

            var result = await _dataSource.RenameTypeAsync(type.Record.TypeId, newName);
            if (!result.Success)
            {
                _dialog.ShowError(L("ContextMenu_Rename"), result.Error);
                return;
            }

            // Atualiza o record do tipo e reconstrói as linhas.
            type.Record.Name = newName;
            // Rows are recreated from the records and then reselected by TypeId, so the renamed
            // type stays selected.
            RefreshSelectedTypes(type.Record.TypeId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: rename type failed");
            _dialog.ShowError(L("ContextMenu_Rename"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task DuplicateType()
    {
        var type = SelectedType;
        var family = SelectedFamily;
        // Both a type and its owning family must be selected, because the duplicate is appended to
        // that family's record.
        if (type is null || family is null) return;

        try
        {
            var duplicated = await _dataSource.DuplicateTypeAsync(type.Record.TypeId);
            if (duplicated is null)
            {
                // A null duplicate is only logged; no error is shown and the type list is
                // unchanged.
                Log.Warning("Internal: duplicate type returned no result for {TypeId}", type.Record.TypeId);
                return;
            }

            // Insere o record do tipo duplicado na família e seleciona-o.
            var updated = family.Model.Types.Concat(new[] { duplicated }).ToList();
            // The types list is replaced with a new list rather than mutated, and TypeCount is
            // kept equal to its length.
            family.Model.Types = updated;
            family.Model.TypeCount = updated.Count;
            family.RaiseModelChanged();

            // Selects the new duplicate row by its TypeId.
            RefreshSelectedTypes(duplicated.TypeId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: duplicate type failed");
            _dialog?.ShowError(L("ContextMenu_DuplicateType"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteType()
    {
        var type = SelectedType;
        var family = SelectedFamily;
        if (type is null || family is null || _dialog is null) return;

        try
        {
            if (InternalFamiliesPreferences.ConfirmBeforeDelete
                && !_dialog.ShowDeleteConfirmation(type.Name))
            {
                return;
            }

            var result = await _dataSource.DeleteTypeAsync(type.Record.TypeId);
            if (!result.Success)
            {
                _dialog.ShowError(L("ContextMenu_DeleteType"), result.Error);
                return;
            }

            var removed = type.Record;
            var updated = family.Model.Types.Where(t => t.TypeId != removed.TypeId).ToList();
            family.Model.Types = updated;
            family.Model.TypeCount = updated.Count;
            // The family's instance count drops by the deleted type's instances, clamped at zero.
            // For example, 12 - 5 gives 7, while 3 - 5 gives 0.
            family.Model.InstanceCount = Math.Max(0, family.Model.InstanceCount - removed.InstanceCount);
            family.RaiseModelChanged();

            // Passing null leaves no type selected after the rows are rebuilt.
            RefreshSelectedTypes(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal: delete type failed");
            _dialog.ShowError(L("ContextMenu_DeleteType"), ex.Message);
        }
    }

    /// <summary>
    /// Reage a mudanças de tipos no Revit (adição/remoção pelo Revit).
    /// Chega em qualquer thread → marshal pra UI antes de mexer nas coleções.
    /// </summary>
    private void OnFamilyChanged(object? sender, FamilyTypesChangedEventArgs e)
    {
        // A null dispatcher, or a call already on the UI thread, applies the change synchronously.
        if (_uiDispatcher is not null && !_uiDispatcher.CheckAccess())
        {
            // BeginInvoke queues the work, so the handler returns before the change is applied.
            _uiDispatcher.BeginInvoke(() => ApplyFamilyChange(e));
            return;
        }

        ApplyFamilyChange(e);
    }

    private void ApplyFamilyChange(FamilyTypesChangedEventArgs e)
    {
        try
        {
            // Events for families that are not in the current record list are ignored.
            var family = _allFamilies.FirstOrDefault(f => f.FamilyId == e.FamilyId);
            if (family is null) return;

            // Preserva o FamilyTypeRecord (e a seleção por referência) de
            // tipos que já existiam e só renomeou.
            var existingById = family.Types.ToDictionary(t => t.TypeId, t => t);
            // The result follows the order of UpdatedTypes, and types missing from it are dropped.
            // For example, existing {1:A, 2:B} with update {2:B2, 3:C} gives record 2 renamed to
            // B2 plus a new record 3 named C with zero instances.
            var merged = e.UpdatedTypes.Select(u =>
            {
                if (existingById.TryGetValue(u.TypeId, out var t))
                {
                    t.Name = u.Name;
                    return t;
                }
                return new FamilyTypeRecord
                {
                    TypeId = u.TypeId,
                    Name = u.Name,
                    InstanceCount = 0,
                    IsLoadedInRevit = true,
                };
            }).ToList();

            // TypeCount is updated but the family's InstanceCount is not recomputed from the
            // merged types.
            family.Types = merged;
            family.TypeCount = merged.Count;

            // Card leva o modelo — atualiza o contador na grade.
            var card = Groups.SelectMany(g => g.Cards).FirstOrDefault(c => c.Model.FamilyId == e.FamilyId);
            // The card is looked up by FamilyId, because cards hold the record that was just
            // patched.
            card?.RaiseModelChanged();

            // Reselects the previous type by id; if that type was dropped, SelectedType becomes
            // null.
            if (SelectedFamily?.Model.FamilyId == e.FamilyId)
                RefreshSelectedTypes(SelectedType?.Record.TypeId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Families: applying family change failed");
        }
    }

    /// <summary>
    /// Reconstrói <see cref="SelectedFamilyTypes"/> a partir do record
    /// atual da família, opcionalmente selecionando um tipo por TypeId.
    /// </summary>
    private void RefreshSelectedTypes(long? selectTypeId)
    {
        // A null family leaves the rows empty. A TypeId with no matching row, or a null id, leaves
        // SelectedType null.
        var family = SelectedFamily;
        SelectedFamilyTypes.Clear();
        if (family is not null)
            foreach (var type in family.Model.Types)
                SelectedFamilyTypes.Add(new TypeRowViewModel(type));

        SelectedType = selectTypeId.HasValue
            ? SelectedFamilyTypes.FirstOrDefault(r => r.Record.TypeId == selectTypeId.Value)
            : null;

        OnPropertyChanged(nameof(RpInstancesText));
    }

    private async Task LoadAsync()
    {
        // With indexing disabled, the data source is never queried and the tab shows an empty
        // list. The busy flag is cleared at idle priority just as on the normal path.
        if (!InternalFamiliesPreferences.IndexOnLoad)
        {
            SetData(Array.Empty<LoadedFamilyRecord>());
            _uiDispatcher?.BeginInvoke(
                () => IsBusy = false,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
            return;
        }

        // Set before the await so the overlay is visible while families are fetched.
        IsBusy = true;
        try
        {
            // On failure, SetData is skipped and the previous data, initially empty, stays in
            // place.
            var loaded = await _dataSource.GetLoadedFamiliesAsync();
            SetData(loaded);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Families: load failed");
        }
        finally
        {
            // Defer hide for the FIRST render so the
            // overlay disappears after the grid paints.
            _uiDispatcher?.BeginInvoke(
                () => IsBusy = false,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    [RelayCommand]
    private async Task Reload()
    {
        try
        {
            // Unlike LoadAsync, this uses RefreshAsync and does not toggle IsBusy.
            var loaded = await _dataSource.RefreshAsync();
            SetData(loaded);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Families: reload failed");
        }
    }

    private void SetData(IReadOnlyList<LoadedFamilyRecord> families)
    {
        // A null list is normalized to empty. Category, instance and search filter state survive
        // reloads and are reapplied to the new groups.
        _allFamilies = families ?? Array.Empty<LoadedFamilyRecord>();
        // Order matters: rows and groups are built first, then visibility is applied, and only
        // then is the first visible card chosen for auto-selection.
        BuildFilters();
        BuildGroups();
        ApplyFilters();

        // Auto-select first visible card so the detail panel opens with data.
        SelectFamily(Groups.Where(g => g.IsVisible).SelectMany(g => g.Cards).FirstOrDefault(c => c.IsVisible));

        OnPropertyChanged(nameof(TotalFamilies));
        OnPropertyChanged(nameof(DocumentName));
        OnPropertyChanged(nameof(RevitVersion));
        DataLoaded?.Invoke(this, EventArgs.Empty);
    }

    private void BuildGroups()
    {
        // New card view models are created, so selections from before the rebuild no longer match
        // any card until SelectFamily runs.
        Groups.Clear();
        foreach (var g in _allFamilies
            .GroupBy(f => f.Category)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // The header is the upper-cased category and the count is the family total for that
            // category. ApplyFilters sets DisplayCount separately.
            var group = new CardGroupViewModel<InternalFamilyCardViewModel>(
                g.Key.ToUpperInvariant(),
                g.Count());
            // Cards are ordered by name with the same culture-aware, case-insensitive comparer
            // used for categories.
            foreach (var record in g.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                group.Cards.Add(new InternalFamilyCardViewModel(record));
            Groups.Add(group);
        }
    }

    private void BuildFilters()
    {
        // Counts are derived from the family list, categories sorted by name.
        var total = _allFamilies.Count;
        var families = _allFamilies.ToList();
        // One entry per category with its family count, sorted by name so the sidebar matches
        // group order.
        var categoryCounts = families
            .GroupBy(f => f.Category)
            .Select(g => new { Name = g.Key, Count = g.Count() })
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The All row has a null key and is active exactly when no category is selected.
        var categories = new List<FilterItem>
        {
            new(L("Filter_All"), families.Count.ToString(), null, isActive: _selCategoryKey is null),
        };

        // Cap visible categories pra não fazer o sidebar crescer infinitamente.
        // "Mais X" expande. Quando expandido, um item "Show less" recolhe
        // de volta.
        var visibleCategories = _categoriesExpanded
            ? categoryCounts
            : categoryCounts.Take(TopCategoryCount).ToList();

        foreach (var x in visibleCategories)
        {
            // Category rows use the name string as key, matching _selCategoryKey. A selected
            // category past the cap keeps filtering even though no visible row shows it as active.
            bool active = _selCategoryKey is string s && s == x.Name;
            categories.Add(new FilterItem(x.Name, x.Count.ToString(), x.Name, isActive: active));
        }
        // The marker row appears only with more than TopCategoryCount categories. For example,
        // with 20 categories the collapsed list shows 15 rows plus a "more 5" row whose count is
        // the sum of families in the last five.
        if (categoryCounts.Count > TopCategoryCount)
        {
            if (_categoriesExpanded)
            {
                categories.Add(new FilterItem(
                    L("Filter_ShowLess"), string.Empty,
                    ExpandCategoriesMarker, isMuted: true));
            }
            else
            {
                int hidden = categoryCounts.Count - TopCategoryCount;
                int hiddenTotal = categoryCounts.Skip(TopCategoryCount).Sum(x => x.Count);
                categories.Add(new FilterItem(
                    LF("Filter_MoreOthers", hidden.ToString()), hiddenTotal.ToString(),
                    ExpandCategoriesMarker, isMuted: true));
            }
        }

        // The row lists are replaced rather than edited, so the explicit notifications below are
        // required for the view to pick them up.
        CategoryRows = categories;

        // The Without row count is total minus With. For example, 40 families with 25 instanced
        // gives 15.
        int withInstances = _allFamilies.Count(f => f.InstanceCount > 0);
        InstanceRows = new[]
        {
            new FilterItem(L("Filter_All"), total.ToString(),
                InstanceFilterKind.All, isActive: _selInstance == InstanceFilterKind.All),
            new FilterItem(L("Filter_WithInstances"), withInstances.ToString(),
                InstanceFilterKind.With, isActive: _selInstance == InstanceFilterKind.With),
            new FilterItem(L("Filter_WithoutInstances"), (total - withInstances).ToString(),
                InstanceFilterKind.Without, isDanger: true,
                isActive: _selInstance == InstanceFilterKind.Without),
        };
        OnPropertyChanged(nameof(CategoryRows));
        OnPropertyChanged(nameof(InstanceRows));
    }

    /// <summary>
    /// Estado do filtro por instanciação: All / With / Without.
    /// </summary>
    public enum InstanceFilterKind { All, With, Without }

    public sealed partial class FilterItem(
        string label,
        string count,
        object? key,
        string? iconKey = null,
        bool isDanger = false,
        bool isMuted = false,
        bool isActive = false) : ObservableObject
    {
        /// <summary>
        /// Key is null for All, a category name for a category row, an InstanceFilterKind for
        /// instance rows, or the expand marker. Only IsActive changes after construction.
        /// </summary>
        public string Label { get; } = label;
        public string Count { get; } = count;
        public object? Key { get; } = key;
        public string? IconKey { get; } = iconKey;
        public bool IsDanger { get; } = isDanger;
        public bool IsMuted { get; } = isMuted;

        [ObservableProperty]
        private bool _isActive = isActive;
    }

    /// <summary>
    /// Filtra cards por: categoria, instanciação e busca de texto.
    /// Atualiza contador em <see cref="ResultCountText"/>.
    /// </summary>
    private void ApplyFilters()
    {
        try
        {
            // A card is visible only when its category, instance state and search all match. A
            // group is visible only when at least one of its cards is, and the result count is the
            // sum of visible cards.
            int total = 0;
            // The search text is trimmed, so whitespace alone matches every family.
            var search = (SearchText ?? string.Empty).Trim();
            foreach (var g in Groups)
            {
                bool catOk = CategoryAllowed(g);
                int groupDisplay = 0;
                foreach (var card in g.Cards)
                {
                    var f = card.Model;
                    bool visible = catOk
                        && InstanceMatch(f)
                        && SearchMatch(f, search);

                    card.IsVisible = visible;
                    if (visible) groupDisplay++;
                }
                // DisplayCount holds the filtered count, while the count passed at construction
                // keeps the category total.
                g.DisplayCount = groupDisplay;
                g.IsVisible = groupDisplay > 0;
                total += groupDisplay;
            }

            _resultCount = total;
            OnPropertyChanged(nameof(ResultCountText));
        }
        catch (Exception ex)
        {
            // A failure here is logged, and visibility stays partially updated for groups already
            // processed.
            Log.Error(ex, "Internal Families: filtering failed");
        }
    }

    /// <summary>
    /// With requires at least one instance, Without requires exactly zero, and All passes
    /// everything.
    /// </summary>
    private bool InstanceMatch(LoadedFamilyRecord f) => _selInstance switch
    {
        InstanceFilterKind.With => f.InstanceCount > 0,
        InstanceFilterKind.Without => f.InstanceCount == 0,
        _ => true,
    };

    private static bool SearchMatch(LoadedFamilyRecord f, string needle)
    {
        // Case-insensitive substring match against name or category, so "door" matches a family in
        // category "Doors".
        if (needle.Length == 0) return true;
        return f.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
            || f.Category.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool CategoryAllowed(CardGroupViewModel<InternalFamilyCardViewModel> group)
    {
        // No category selected allows every group. A non-string key also allows every group.
        if (_selCategoryKey is null) return true;
        // Grupos agora vêm agregados por categoria — usa a primeira card pra
        // identificar a categoria do grupo.
        var firstCategory = group.Cards.Count > 0 ? group.Cards[0].Model.Category : null;
        // BuildGroups groups by Category, so the first card names the whole group. An empty group
        // yields null and fails any string key.
        return _selCategoryKey is not string cat || firstCategory == cat;
    }
}
