using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.ViewModels.Community;
using SmartBrowse.UI.Views.Shared.Cloud;
namespace SmartBrowse.UI.Views.Community.Sections;

/// <summary>Community Browse canvas. The content scrolls in one scroller that returns to the
/// top when the origin, category or tab changes.</summary>
public partial class CommunityBrowseView : UserControl
{
    /// <summary>
    /// Holds the current view model so its PropertyChanged handler can be removed when the
    /// DataContext is replaced.
    /// </summary>
    private INotifyPropertyChanged vm;

    public CommunityBrowseView()
    {
        InitializeComponent();
        // Explicit inheritance like every cloud surface — guarantees the cloud font even
        // if theme library resources are re-merged after initialization.
        SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the old view model first, so it stops scrolling this view.
        if (vm != null)
            vm.PropertyChanged -= OnVmPropertyChanged;
        // A DataContext that does not raise PropertyChanged leaves the field null, so no scroll
        // reset happens.
        vm = e.NewValue as INotifyPropertyChanged;
        if (vm != null)
            vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // New category or tab lands at the top instead of inheriting the previous scroll.
        if (e.PropertyName == "Origin"
            || e.PropertyName == "ActiveCategory"
            || e.PropertyName == "Tab")
        {
            // Scroller may still be null if the event fires before the XAML parts exist.
            Scroller?.ScrollToTop();
        }
    }
}
