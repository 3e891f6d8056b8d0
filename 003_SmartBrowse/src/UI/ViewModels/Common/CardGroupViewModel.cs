/*
 * Holds a titled, observable list of cards for the view to bind to. It also holds a display count
 * and visibility and expansion flags, where expansion starts open and ToggleExpanded flips it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
namespace SmartBrowse.UI.ViewModels.Common
{
public partial class CardGroupViewModel<TCard> : ObservableObject
{
    public CardGroupViewModel(string title, int displayCount)
    {
        Title = title;
        DisplayCount = displayCount;
    }

    public string Title { get; }
    public ObservableCollection<TCard> Cards { get; } = new();

    [ObservableProperty] private int _displayCount;
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isVisible = true;

    [RelayCommand]
    private void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }
}
}
