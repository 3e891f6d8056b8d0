/*
 * Relays the annotation surface's events into the view model and routes keys and closing back out.
 * Each layer change from the surface becomes a before/after pair handed to PushEdit, so the window
 * keeps the last layer it saw. Keys tunnel to the window first. While text entry is active the
 * window steps aside. Otherwise Escape cancels and Delete removes the selection. The view model
 * ends the dialog through CloseRequested, and OnClosed unhooks the handlers before detaching it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Windows;
using Production.Models;
using Production.Services.Data.Viewpoints;
using Production.UI.ViewModels.Annotation;

namespace Production.UI.Views.Annotation;

/// <summary>
/// Modal host for the viewpoint annotation editor: a draggable header, the drawing surface, an
/// inline text entry box and a fit-to-view button. Edits made on the surface are pushed to the
/// view model as undoable steps.
/// </summary>
public partial class AnnotationWindow : ChromedDialogBase
{
    private readonly AnnotationViewModel _vm;
    /// <summary>
    /// Seeded from the view model's layer so the first surface edit already has a layer to undo
    /// back to.
    /// </summary>
    private AnnotationLayer? _previousLayer;

    internal AnnotationWindow(AnnotationViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _previousLayer = vm.Layer;
        _vm.CloseRequested += OnCloseRequested;
        Surface.LayerChanged += OnLayerChanged;
        Surface.SelectionChanged += OnSelectionChanged;
        Surface.TextRequested += OnTextRequested;
        Surface.ViewChanged += OnViewChanged;
    }

    /// <summary>Opens the editor modally over the current window and reports OK (true) / Cancel.</summary>
    public static bool ShowFor(System.Windows.Window? owner, AnnotationViewModel vm)
    {
        var window = new AnnotationWindow(vm);
        if (owner != null)
        {
            window.Owner = owner;
        }

        // ShowDialog returns a nullable bool, so a window closed without a result counts as
        // Cancel, like false.
        return window.ShowDialog() == true;
    }

    private void OnLayerChanged(object? sender, AnnotationLayer layer)
    {
        // Advancing after the push makes the next edit pair with this layer rather than an older
        // one.
        _vm.PushEdit(_previousLayer, layer);
        _previousLayer = layer;
    }

    private void OnSelectionChanged(object? sender, int index)
    {
        _vm.SelectedIndex = index;
    }

    private void OnViewChanged(object? sender, EventArgs e)
    {
        _vm.UpdateView(Surface.EffectiveScale, Surface.CanFit);
    }

    private void FitView_Click(object sender, RoutedEventArgs e)
    {
        Surface.Fit();
    }

    private void OnTextRequested(object? sender, Point imagePoint)
    {
        _vm.BeginText(imagePoint);
        TextEntry.Focus();
        // Selecting all means typing replaces whatever the box already holds.
        TextEntry.SelectAll();
    }

    private void TextEntry_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter draws the typed text at its anchor before confirming; Escape runs the same
            // confirm command without drawing anything.
            Surface.CommitText(_vm.PendingText, _vm.TextAnchor);
            _vm.ConfirmTextCommand.Execute(null);
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.ConfirmTextCommand.Execute(null);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Returning early lets Escape and Delete reach the text box instead of cancelling the
        // dialog or deleting a shape.
        if (_vm.IsAwaitingText)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.CancelCommand.Execute(null);
            return;
        }

        if (e.Key == Key.Delete && _vm.DeleteSelectedCommand.CanExecute(null))
        {
            e.Handled = true;
            _vm.DeleteSelectedCommand.Execute(null);
        }
    }

    /// <summary>
    /// Because the handler unhooks itself, a repeated close request from the view model does
    /// nothing more.
    /// </summary>
    private void OnCloseRequested(object? sender, bool validated)
    {
        // Setting DialogResult throws when the window is not (or no longer) shown modally;
        // a plain close is the fallback.
        _vm.CloseRequested -= OnCloseRequested;
        try
        {
            DialogResult = validated;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Removing the close handler again is harmless if OnCloseRequested already did; the
        // surface handlers go too, before the view model is detached.
        _vm.CloseRequested -= OnCloseRequested;
        Surface.LayerChanged -= OnLayerChanged;
        Surface.SelectionChanged -= OnSelectionChanged;
        Surface.TextRequested -= OnTextRequested;
        Surface.ViewChanged -= OnViewChanged;
        _vm.Detach();
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);
}
