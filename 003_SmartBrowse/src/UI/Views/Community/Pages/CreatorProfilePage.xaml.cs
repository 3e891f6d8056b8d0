using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;
namespace SmartBrowse.UI.Views.Community.Pages;

/// <summary>Creator page — profile header and the creator's families.</summary>
public partial class CreatorProfilePage : UserControl
{
    /// <summary>
    /// Kept so the handler can be removed from the previous view model when the DataContext
    /// changes.
    /// </summary>
    private INotifyPropertyChanged vm;

    public CreatorProfilePage()
    {
        InitializeComponent();
        SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach before reassigning, or a replaced view model would keep resetting this page's
        // scroll.
        if (vm != null)
            vm.PropertyChanged -= OnVmPropertyChanged;
        // A null or non-notifying DataContext leaves no subscription.
        vm = e.NewValue as INotifyPropertyChanged;
        if (vm != null)
            vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Switching between two creators, or changing the sort, must open at the top,
        // not mid-scroll.
        if (e.PropertyName == "Creator" || e.PropertyName == "Sort")
            Scroller?.ScrollToTop();
    }
}
