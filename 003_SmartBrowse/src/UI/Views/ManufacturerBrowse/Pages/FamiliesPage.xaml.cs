/*
 * Keeps the families page scrolled to the top when the bound view model switches page, origin,
 * active category or tab, by watching its property-change notifications.
 */
namespace SmartBrowse.UI.Views.ManufacturerBrowse.Pages;

using System.Windows;
using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;

/// <summary>
/// Families page: scrolls back to the top on page/category/origin/tab change.
/// </summary>
public partial class FamiliesPage : UserControl
{
    public FamiliesPage()
    {
        this.InitializeComponent();
        this.SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
        this.DataContextChanged += this.OnDataContextChanged;
    }

    /// <summary>
    /// Last view model subscribed to, kept so its handler can be removed when the DataContext
    /// changes and an old view model no longer scrolls this page.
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
        // Property names are compared as literal strings, so renaming one of these view-model
        // properties silently stops the reset.
        if (e.PropertyName == "Page" || e.PropertyName == "Origin" ||
            e.PropertyName == "ActiveCategory" || e.PropertyName == "Tab")
        {
            this.Scroller?.ScrollToTop();
        }
    }
}
