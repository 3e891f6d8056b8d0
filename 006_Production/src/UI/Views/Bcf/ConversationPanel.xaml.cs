using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Production.UI.ViewModels.Bcf;

namespace Production.UI.Views.Bcf;

/// <summary>
/// The conversation of the selected topic: messages, events and attachments, and the composer with
/// its pending capture. The thread scrolls to its end when the view model asks.
/// </summary>
public partial class ConversationPanel : UserControl
{
    private ConversationViewModel? _vm;

    public ConversationPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as ConversationViewModel);
        Unloaded += (_, _) => Attach(null);
        Loaded += (_, _) => Attach(DataContext as ConversationViewModel);
    }

    private void Attach(ConversationViewModel? vm)
    {
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm != null) _vm.ScrollToEndRequested -= OnScrollToEndRequested;
        _vm = vm;
        if (_vm != null) _vm.ScrollToEndRequested += OnScrollToEndRequested;
    }

    private void OnScrollToEndRequested(object? sender, EventArgs e) =>
        // After layout, so the newly added items are measured before scrolling.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Thread.ScrollToEnd()));
}
