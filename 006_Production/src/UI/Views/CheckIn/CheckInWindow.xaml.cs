using System;
using System.ComponentModel;
using System.Windows;
using Lordador.UI.Helpers;
using Lordador.UI.Windows;
using Production.UI.ViewModels.CheckIn;

namespace Production.UI.Views.CheckIn;

/// <summary>
/// The check-in ("Pointage") window over one <see cref="CheckInViewModel"/>: the space and project
/// pickers, the schema's fields and the submit bar. Closing with unsent work asks first; the view
/// model is detached when the window is gone.
/// </summary>
public partial class CheckInWindow : ChromedWindowBase
{
    private readonly CheckInViewModel _vm;
    private bool _closeAsked;

    public CheckInWindow(CheckInViewModel vm) : base(720, 820, 560, 520)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.DialogOwner = () => this;
        vm.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, bool sent)
    {
        _closeAsked = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _closeAsked || _vm.Submitted || !_vm.HasDraft) return;
        // The title-bar close loses the draft like Cancel does, so it asks first.
        var confirm = _vm.ConfirmDiscard;
        if (confirm != null && !confirm(Localizer.Instance["Pointage_DiscardDraft"])) e.Cancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
        _vm.DialogOwner = () => null;
        _vm.Detach();
        base.OnClosed(e);
    }
}
