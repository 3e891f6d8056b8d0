using System;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Windows;
using Production.UI.ViewModels.Dialogs;

namespace Production.UI.Views.Dialogs;

/// <summary>
/// The "new topic" form: title, type, priority and assignee, written to the open session by its
/// view model. Closes when the view model asks: true once the topic was created.
/// </summary>
public partial class CreateTopicDialog : ChromedDialogBase
{
    private readonly CreateTopicDialogViewModel _vm;

    internal CreateTopicDialog(CreateTopicDialogViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.DialogOwner = () => this;
        vm.CloseRequested += OnCloseRequested;
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>Opens the form modally over <paramref name="owner"/>; true when a topic was created.</summary>
    public static bool ShowFor(Window? owner, CreateTopicDialogViewModel vm)
    {
        var dialog = new CreateTopicDialog(vm);
        if (owner != null) dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }

    private void OnCloseRequested(object? sender, bool created)
    {
        _vm.CloseRequested -= OnCloseRequested;
        // DialogResult throws when the window is not shown modally; a plain close is the fallback.
        try { DialogResult = created; }
        catch (InvalidOperationException) { Close(); }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != Key.Escape || e.Handled || _vm.IsCreating) return;
        e.Handled = true;
        _vm.CancelCommand.Execute(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
        _vm.Detach();
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);
}
