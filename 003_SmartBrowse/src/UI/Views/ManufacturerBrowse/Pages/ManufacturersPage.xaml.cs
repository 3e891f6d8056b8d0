/*
 * Scrolls the manufacturers grid back to the top when the bound view model changes its active chip
 * or sort order, so a new result set starts at its first row.
 */
namespace SmartBrowse.UI.Views.ManufacturerBrowse.Pages;

using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;

/// <summary>
/// Manufacturers grid: scrolls back to the top on chip/sort change.
/// </summary>
public partial class ManufacturersPage : UserControl
{
    public ManufacturersPage()
    {
        this.InitializeComponent();
        this.SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        this.DataContextChanged += this.OnDataContextChanged;
    }

    /// <summary>
    /// Holds the current view model only so that each subscription is paired with an unsubscribe
    /// when the DataContext changes.
    /// </summary>
    private System.ComponentModel.INotifyPropertyChanged? _vm;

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
        // Matches on literal property names, so notifications for any other property, or with a
        // null name, leave the scroll position alone.
        if (e.PropertyName == "ActiveChip" || e.PropertyName == "Sort")
        {
            this.Scroller?.ScrollToTop();
        }
    }
}
