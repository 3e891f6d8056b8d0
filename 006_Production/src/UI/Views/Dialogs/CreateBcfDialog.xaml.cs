using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Windows;
using Production.UI.ViewModels.Dialogs;
using Serilog;

namespace Production.UI.Views.Dialogs;

/// <summary>
/// The "new BCF session" form: name, objective, review date, project and participants, plus an
/// optional .bcfzip to seed the session (browsed or dropped on the form). Closes when the view
/// model asks: true once the session was created.
/// </summary>
public partial class CreateBcfDialog : ChromedDialogBase
{
    private readonly CreateBcfDialogViewModel _vm;

    internal CreateBcfDialog(CreateBcfDialogViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.DialogOwner = () => this;
        vm.CloseRequested += OnCloseRequested;
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Opens the form modally over <paramref name="owner"/>; true when a session was created.</summary>
    public static bool ShowFor(Window? owner, CreateBcfDialogViewModel vm)
    {
        var dialog = new CreateBcfDialog(vm);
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

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && _vm.CanChooseFile
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        try
        {
            await _vm.OnFilesDropped(paths.ToList());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Create BCF: the dropped file could not be taken");
        }
    }
}
