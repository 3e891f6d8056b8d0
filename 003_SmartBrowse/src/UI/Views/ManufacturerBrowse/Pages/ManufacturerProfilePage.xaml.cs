/*
 * Resets the manufacturer profile page's scroll position to the top whenever the bound view model
 * reports a change of brand, tab or active collection.
 */
namespace SmartBrowse.UI.Views.ManufacturerBrowse.Pages;

using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;

/// <summary>
/// Manufacturer profile page: scrolls back to the top on
/// brand/tab/collection change.
/// </summary>
public partial class ManufacturerProfilePage : UserControl
{
    public ManufacturerProfilePage()
    {
        this.InitializeComponent();
        this.SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        this.DataContextChanged += this.OnDataContextChanged;
    }

    private System.ComponentModel.INotifyPropertyChanged? _vm;

    /// <summary>
    /// Unsubscribes from the previous DataContext before subscribing to the new one. A DataContext
    /// without change notification leaves _vm null and disables the reset.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this._vm != null)
        {
            this._vm.PropertyChanged -= this.OnVmPropertyChanged;
        }

        this._vm = e.NewValue as System.ComponentModel.INotifyPropertyChanged;
        if (this._vm != null)
        {
            this._vm.PropertyChanged += this.OnVmPropertyChanged;
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, and the scroller is null-checked in case it is not
        // available when a notification arrives.
        if (e.PropertyName == "Brand" || e.PropertyName == "Tab" ||
            e.PropertyName == "ActiveCollectionId")
        {
            this.Scroller?.ScrollToTop();
        }
    }
}
