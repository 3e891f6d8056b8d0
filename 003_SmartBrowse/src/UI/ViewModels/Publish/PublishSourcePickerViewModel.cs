using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>One row in the source picker. <see cref="IsAlreadyPublished"/> means a community contribution
/// with this name already exists — the row greys and won't take a pick.</summary>
public sealed class SourceFamilyItem
{
    public long         FamilyId { get; set; }
    public string       Name     { get; set; } = string.Empty;
    public string       RevitCategory { get; set; } = string.Empty;
    public int          TypeCount { get; set; }
    public ImageSource? Preview   { get; set; }

    public bool HasPreview => Preview != null;

    /// <summary>True when a community contribution with this family's name already exists (compared
    /// by sanitised name).</summary>
    public bool IsAlreadyPublished { get; set; }
    public bool IsSelectable => !IsAlreadyPublished;

    public string Subtitle { get; set; } = string.Empty;
}

/// <summary>
/// VM for the "pick a family from the Revit model" dialog. Lists the families *editable* in the
/// active document and greys the ones that already exist as a community contribution, compared by
/// sanitised name against the signed-in user's own contributions. A pick is handed to the host
/// through <see cref="FamilyChosen"/>.
///
/// Does no Revit work itself: the caller supplies the async enumerator + "my contributions" fetcher.
/// Both are optional — without the enumerator the list stays empty (the dialog then leads with
/// "pick a family from disk").
/// </summary>
public sealed partial class PublishSourcePickerViewModel : ObservableObject
{
    private readonly System.Func<CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<LoadedFamilyRecord>>>? _loadFamilies;
    private readonly System.Func<CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<CommunityContribution>>>? _loadMine;
    /// <summary>Grey-mark families that already exist as a community contribution. False keeps every
    /// family selectable.</summary>
    private readonly bool _greyPublished;
    private int _generation; // drop a stale load when a newer one started

    public ObservableCollection<SourceFamilyItem> Families { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isBusy;

    private System.Collections.Generic.List<SourceFamilyItem> _all = new();

    public PublishSourcePickerViewModel(
        System.Func<CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<LoadedFamilyRecord>>>? loadFamilies,
        System.Func<CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<CommunityContribution>>>? loadMine,
        string documentName,
        bool greyPublished = true)
    {
        _loadFamilies = loadFamilies;
        _loadMine = loadMine;
        _greyPublished = greyPublished;
        DocumentName = documentName ?? string.Empty;
    }

    public string DocumentName { get; }
    public bool HasDocument => _loadFamilies != null;
    public string DocumentHeader => HasDocument && DocumentName.Length > 0
        ? Shared.Cloud.CloudText.LF("Comm_Publish_Source_FromDocumentNamed", DocumentName)
        : Shared.Cloud.CloudText.L("Comm_Publish_Source_FromDocument");
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>Hide the grid while empty/loading so only the empty-state card shows.</summary>
    public bool ShowEmpty => !IsLoading && Families.Count == 0;

    public string EmptyText => !HasDocument
        ? Shared.Cloud.CloudText.L("Comm_Publish_Source_NoDocument")
        : (_all.Count == 0
            ? Shared.Cloud.CloudText.L("Comm_Publish_Source_NoFamilies")
            : Shared.Cloud.CloudText.L("Comm_Publish_Source_NoMatch"));

    /// <summary>The user picked a family.</summary>
    public event System.Action<SourceFamilyItem>? FamilyChosen;

    /// <summary>The user asked to pick a loose .rfa from disk instead.</summary>
    public event System.Action? DiskFileRequested;

    public async System.Threading.Tasks.Task LoadAsync(CancellationToken ct)
    {
        // Each call bumps the generation; a load that finishes after a newer call started sees a
        // mismatch and drops its results instead of overwriting the newer list.
        int gen = ++_generation;
        ErrorText = string.Empty;

        // With no enumerator the list is cleared and refiltered so the empty-state card shows the
        // no-document text; IsLoading is never set on this path.
        if (_loadFamilies == null)
        {
            _all = new();
            Refilter();
            return;
        }

        IsLoading = true;
        try
        {
            // The family enumeration starts before the contributions await, so both fetches run at
            // once; it is only awaited after the contributions step has finished or failed.
            var familiesTask = _loadFamilies(ct);
            // Compare by sanitised name, only against community contributions. A failure here
            // shouldn't hide the family list — log and show them all unmarked.
            var published = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Without the flag or a fetcher the set stays empty, so every row stays selectable.
            if (_greyPublished && _loadMine != null)
            {
                try
                {
                    var contributions = await _loadMine(ct);
                    published = CommunityPublishRules.PublishedNameSet(contributions);
                }
                catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (System.Exception ex)
                {
                    Log.Warning(ex, "Publish source picker: loading my contributions failed — nothing greyed");
                }
            }
            var records = await familiesTask;
            // Checked only after both awaits, since a newer LoadAsync may have started during
            // either one.
            if (gen != _generation) return;
            // Only editable, named records are kept, sorted by name ignoring case; a null list
            // becomes empty. The grey mark compares the normalised family name with the published
            // set, so a name matching only after normalisation still counts as published.
            _all = (records ?? System.Array.Empty<LoadedFamilyRecord>())
                .Where(r => r != null && r.IsEditable && !string.IsNullOrWhiteSpace(r.Name))
                .OrderBy(r => r.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .Select(r => new SourceFamilyItem
                {
                    FamilyId = r.FamilyId,
                    Name = r.Name,
                    RevitCategory = r.Category ?? string.Empty,
                    TypeCount = r.TypeCount,
                    Preview = r.Preview,
                    IsAlreadyPublished = published.Contains(CommunityPublishRules.NormalizeFamilyName(r.Name)),
                    Subtitle = BuildSubtitle(r)
                })
                .ToList();
            Refilter();
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (System.Exception ex)
        {
            // A failure from a superseded load is swallowed so it cannot put an error on the newer
            // list.
            if (gen != _generation) return;
            Log.Error(ex, "Publish source picker: loading the active document's families failed");
            ErrorText = Shared.Cloud.CloudText.L("Comm_Publish_Source_LoadFailed");
        }
        finally
        {
            // Only the newest load clears the spinner; a stale one finishing early must not hide a
            // running load.
            if (gen == _generation) IsLoading = false;
        }
    }

    private static string BuildSubtitle(LoadedFamilyRecord r)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(r.Category)) parts.Add(r.Category.Trim());
        // Zero types is left out, so a family with no category and no types gets an empty
        // subtitle. Example: category "Doors" with 3 types gives "Doors · " followed by the
        // localised type count.
        if (r.TypeCount > 0) parts.Add(Shared.Cloud.CloudText.LF("Comm_Publish_Source_Types", r.TypeCount));
        return string.Join(" · ", parts);
    }

    private void Refilter()
    {
        // A blank or whitespace term shows every item; otherwise an item stays when its name or
        // category contains the term, ignoring case.
        var term = (SearchText ?? string.Empty).Trim();
        Families.Clear();
        foreach (var item in _all)
        {
            if (term.Length > 0
                && item.Name.IndexOf(term, System.StringComparison.CurrentCultureIgnoreCase) < 0
                && item.RevitCategory.IndexOf(term, System.StringComparison.CurrentCultureIgnoreCase) < 0)
                continue;
            Families.Add(item);
        }
        // ShowEmpty and EmptyText depend on Families, which the generator does not track, so they
        // are raised by hand.
        RaiseListState();
    }

    private void RaiseListState()
    {
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    partial void OnIsLoadingChanged(bool value) => RaiseListState();
    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnSearchTextChanged(string value) => Refilter();

    /// <summary>Called by the host on a UI-culture switch.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(DocumentHeader));
        OnPropertyChanged(nameof(EmptyText));
    }

    [RelayCommand]
    private void Choose(SourceFamilyItem item)
    {
        // Rechecked here because a command can still run on a greyed row, e.g. from a key press;
        // IsBusy blocks picks while the host is working.
        if (item == null || item.IsAlreadyPublished || IsBusy) return;
        // A throwing handler is logged rather than allowed to escape the command.
        try { FamilyChosen?.Invoke(item); }
        catch (System.Exception ex) { Log.Error(ex, "Publish source picker: choose failed"); }
    }

    [RelayCommand]
    private void PickFromDisk()
    {
        if (IsBusy) return;
        try { DiskFileRequested?.Invoke(); }
        catch (System.Exception ex) { Log.Error(ex, "Publish source picker: disk pick failed"); }
    }
}
