using System;
using System.ComponentModel;
using Lordador.UI.Windows;
using Production.UI.ViewModels;

namespace Production.UI.Views;

/// <summary>
/// The Production shell: the rail (projects, BCF, analytics, settings), the top bar with the org
/// members, the notification bell and the user chip, and the active section below. The view
/// models are process singletons, so closing the window only hides it; it really closes (and
/// detaches the view models) when the module shuts down.
/// </summary>
public partial class ProductionWindow : ChromedWindowBase
{
    private readonly ProductionWindowViewModel _vm;
    private bool _shuttingDown;

    public ProductionWindow(ProductionWindowViewModel vm) : base(1360, 860, 1024, 640)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.DialogOwner = () => this;
        vm.Bcf.DialogOwner = () => this;
    }

    /// <summary>Closes the window for good and detaches the shell and its sections.</summary>
    internal void CloseForShutdown()
    {
        _shuttingDown = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _shuttingDown) return;
        // The shell's view models outlive the window; hiding keeps their subscriptions alive for
        // the next open instead of reopening over detached singletons.
        e.Cancel = true;
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.DialogOwner = () => null;
        _vm.Bcf.DialogOwner = () => null;
        _vm.Detach();
        base.OnClosed(e);
    }
}
