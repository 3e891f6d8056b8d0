/*
 * Creators page that takes its font from a resource and attaches the cloud view scope. It returns
 * its scroller to the top whenever the bound view model raises a Sort change. The PropertyChanged
 * subscription follows DataContext, and the old handler is removed before the new one is added.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;
namespace SmartBrowse.UI.Views.Community.Pages;

/// <summary>Creators catalog — a directory of creators that returns to the top when the sort
/// changes.</summary>
public partial class CreatorsPage : UserControl
{
    private INotifyPropertyChanged vm;

    public CreatorsPage()
    {
        InitializeComponent();
        SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (vm != null)
            vm.PropertyChanged -= OnVmPropertyChanged;
        // A null DataContext, or one that doesn't implement INotifyPropertyChanged, leaves vm null
        // with nothing subscribed.
        vm = e.NewValue as INotifyPropertyChanged;
        if (vm != null)
            vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The property name is matched as a literal string, so renaming Sort in the view model
        // would stop the reset.
        if (e.PropertyName == "Sort")
            Scroller?.ScrollToTop();
    }
}
