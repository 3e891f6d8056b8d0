using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// A Discover section: its title, a short subtitle, up to four preview cards, and a See all
/// command that opens the full list.
/// </summary>
public sealed partial class DiscoverSectionViewModel : ObservableObject
{
    private readonly Action<DiscoverSectionViewModel>? _seeAll;

    public DiscoverSectionViewModel(string titleKey, string subtitleKey, Action<DiscoverSectionViewModel> seeAll)
    {
        TitleKey = titleKey;
        SubtitleKey = subtitleKey;
        _seeAll = seeAll;
    }

    public string TitleKey { get; }

    public string SubtitleKey { get; }

    public string Title => CloudText.L(TitleKey);

    public string Subtitle => CloudText.L(SubtitleKey);

    /// <summary>Up to four preview cards for the Discover home panel.</summary>
    public System.Collections.ObjectModel.ObservableCollection<CloudFamilyItemViewModel> Cards { get; } = new();

    /// <summary>Full list for See all.</summary>
    public List<CloudFamilyItem> FullList { get; private set; } = new();

    /// <summary>
    /// Cards, not FullList, decides visibility; Fill keeps both in step, so they agree.
    /// </summary>
    public bool IsVisible => Cards.Count > 0;

    /// <summary>
    /// Loads up to four preview cards into <see cref="Cards"/> and stores <paramref name="full"/> for
    /// See all — replacing what was there before. null/empty <paramref name="full"/>: both reset (so
    /// <see cref="IsVisible"/> goes false and the section hides). <paramref name="map"/> projects a
    /// library item into a card view-model.
    /// </summary>
    public void Fill(
        IReadOnlyList<CloudFamilyItem>? full,
        Func<CloudFamilyItem, CloudFamilyItemViewModel> map)
    {
        // Copied into a new list, so later changes to the caller's list don't alter See all.
        FullList = (full ?? new List<CloudFamilyItem>()).ToList();
        Cards.Clear();
        foreach (var f in FullList.Take(4))
            Cards.Add(map(f));
        // Cards changes don't raise IsVisible on their own, so it is raised once after the refill.
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>
    /// With an empty list the map is never called, so the null-returning lambda is never used.
    /// </summary>
    public void Clear() => Fill(null, _ => null!);

    [RelayCommand]
    private void SeeAll() => _seeAll?.Invoke(this);

    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
    }
}
