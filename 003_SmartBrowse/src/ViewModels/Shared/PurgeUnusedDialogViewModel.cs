/*
 * Only families with zero instances become rows, sorted by category and then name, and they are
 * shown through the list's default collection view, grouped by category and filtered by the search
 * text. Each row's IsChecked change recomputes SelectedCount, whose setter raises notifications
 * for ConfirmText, SummaryText and CanConfirm. Select all and Deselect all touch only the rows
 * that pass the current filter, while SelectedCount, SummaryText and SelectedIds cover every row,
 * hidden ones included.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.Models;

namespace SmartBrowse.ViewModels.Shared;

/// <summary>
/// VM for the purge dialog: one checkbox row per family without instances,
/// all rows pre-checked, grouped by category, search filter, live count,
/// Select all / Deselect all. Nothing is deleted here — the view returns
/// SelectedIds.
/// </summary>
public partial class PurgeUnusedDialogViewModel : ObservableObject
{
    public partial class PurgeItem : ObservableObject
    {
        public PurgeItem(LoadedFamilyRecord f)
        {
            FamilyId  = f.FamilyId;
            Name      = f.Name;
            // A null or empty category becomes "—", so grouping and the search filter never
            // compare against null.
            Category  = string.IsNullOrEmpty(f.Category) ? "—" : f.Category;
            InstanceCount = f.InstanceCount;
            TypeCount = f.TypeCount;
            IsUnused  = f.InstanceCount == 0;
            // The outer constructor keeps only zero-instance families, so for every row built
            // there IsUnused is true and the row starts checked.
            _isChecked = IsUnused;
        }

        public long   FamilyId { get; }
        public string Name     { get; }
        public string Category { get; }
        public int    InstanceCount { get; }
        public int    TypeCount     { get; }
        public bool   IsUnused      { get; }
        public string TypeCountLabel =>
            string.Format(LocalizationService.GetString(TypeCount == 1 ? "Purge_TypeSingular" : "Purge_TypePlural"),
                          TypeCount);

        [ObservableProperty]
        private bool _isChecked;
    }

    private readonly List<PurgeItem>          _all;
    private readonly ICollectionView          _view;
    private int                               _selectedCount;

    public PurgeUnusedDialogViewModel(IReadOnlyList<LoadedFamilyRecord> families)
    {
        // A null family list yields no rows, so IsEmpty is true, SelectedCount is 0 and CanConfirm
        // is false.
        _all = (families ?? System.Array.Empty<LoadedFamilyRecord>())
                .Where(f => f.InstanceCount == 0)
                .Select(f => new PurgeItem(f))
                .OrderBy(i => i.Category, System.StringComparer.CurrentCultureIgnoreCase)
                .ThenBy (i => i.Name,     System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        // Each row is subscribed so that toggling its checkbox refreshes the counts.
        foreach (var m in _all) m.PropertyChanged += OnItemChanged;

        _view = CollectionViewSource.GetDefaultView(_all);
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        _view.Filter = Accept;
        UpdateCounts();
    }

    public ICollectionView Items => _view;
    public bool IsEmpty          => _all.Count == 0;

    private bool Accept(object o)
    {
        if (o is not PurgeItem i) return false;
        // The search text is trimmed and matched ordinally, ignoring case; for example "  door "
        // matches the name "Single Door" or a category that contains "Door".
        var s = (SearchText ?? string.Empty).Trim();
        if (s.Length == 0) return true;
        return i.Name.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0
            || i.Category.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PurgeItem.IsChecked)) UpdateCounts();
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent texts are
            // re-announced only when the count actually moves.
            if (SetProperty(ref _selectedCount, value))
            {
                OnPropertyChanged(nameof(ConfirmText));
                OnPropertyChanged(nameof(SummaryText));
                OnPropertyChanged(nameof(CanConfirm));
            }
        }
    }
    public bool   CanConfirm   => _selectedCount > 0;
    public string ConfirmText  =>
        string.Format(LocalizationService.GetString("Purge_Confirm"), _selectedCount);
    public string SummaryText  =>
        string.Format(LocalizationService.GetString("Purge_SelectedCount"),
                      _selectedCount, _all.Count);

    /// <summary>
    /// This counts all rows, not only the visible ones: with 5 checked rows and a filter that hides
    /// 2 of them, Deselect all leaves a count of 2.
    /// </summary>
    private void UpdateCounts() => SelectedCount = _all.Count(i => i.IsChecked);

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var it in VisibleItems()) it.IsChecked = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var it in VisibleItems()) it.IsChecked = false;
    }

    private List<PurgeItem> VisibleItems()
    {
        var list = new List<PurgeItem>();
        // Enumerating the view yields only the rows that pass Accept.
        foreach (var o in _view) if (o is PurgeItem i) list.Add(i);
        return list;
    }

    /// <summary>Family ids of all checked rows (the data the view acts on).</summary>
    public IReadOnlyList<long> SelectedIds =>
        _all.Where(i => i.IsChecked).Select(i => i.FamilyId).ToList();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Refresh re-runs Accept on every row; the checked state of rows it hides is kept.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _view.Refresh();
}
