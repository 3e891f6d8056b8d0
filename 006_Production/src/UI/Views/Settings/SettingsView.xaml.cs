using System;
using System.Windows;
using System.Windows.Controls;
using Lordador.UI.Helpers;
using Production.UI.ViewModels.Settings;

namespace Production.UI.Views.Settings;

/// <summary>
/// The options panel: its sections live side by side in one scrollable stack,
/// and a navigation request from the ViewModel scrolls to the section's anchor.
/// </summary>
public partial class SettingsView : UserControl
{
    private SettingsViewModel? _vm;

    public SettingsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Registered on every load, since the control may be unloaded and loaded again.
        ThemeManager.Register(this);
        var vm = DataContext as SettingsViewModel;
        // A reload with the same ViewModel keeps the existing subscription instead of taking a
        // second one.
        if (ReferenceEquals(_vm, vm)) return;
        // A new DataContext first releases the old ViewModel, so only one ever scrolls this view.
        Detach();
        _vm = vm;
        if (_vm != null) _vm.AnchorRequested += OnAnchorRequested;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

    private void Detach()
    {
        if (_vm == null) return;
        _vm.AnchorRequested -= OnAnchorRequested;
        _vm = null;
    }

    /// <summary>The panel navigation is a ViewModel event; the scroll target
    /// lives in the view's named anchors.</summary>
    private void OnAnchorRequested(object? sender, string anchor)
    {
        var element = ElementFor(anchor);
        // Any unrecognised anchor resolves to the general section, so element is only null before
        // the named parts exist.
        if (element == null || Scroller == null) return;
        try
        {
            // The anchor sits inside a StackPanel per section, so its offset
            // inside the scrollable column is measured, not assumed.
            var offset = element
                .TransformToAncestor(Scroller)
                .Transform(new System.Windows.Point(0, 0)).Y;
            // The top margin keeps the section title from kissing the viewport edge.
            var target = System.Math.Max(0, Scroller.VerticalOffset + offset - 12);
            // The first section is "nothing above it", whatever padding sits there.
            if (target < ContentPanel.Margin.Top) target = 0;
            Scroller.ScrollToVerticalOffset(target);
        }
        catch (System.InvalidOperationException) { /* no layout yet */ }
    }

    private FrameworkElement? ElementFor(string anchor) => anchor switch
    {
        "appearance" => AnchorAppearance,
        "license" => AnchorLicense,
        _ => AnchorGeneral,
    };
}
