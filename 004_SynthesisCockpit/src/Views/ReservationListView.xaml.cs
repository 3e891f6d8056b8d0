/*
 * Code-behind for a reservation grid with a collapsible detail column and inline editing of two
 * identity columns. The detail column is hidden while the view model has no selected row;
 * otherwise it gets a minimum of 280 and the width stored in the view model's DetailWidth, and a
 * finished splitter drag writes the new width back. Editing takes a snapshot of Number and
 * HostType when an edit begins and compares against it when the edit commits: a duplicate number
 * is reverted with a warning, and any other change goes to the view model's CommitChange with a
 * parameter name, the old value and the new value.
 */
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.ViewModels;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SynthesisCockpit.Views
{
    public partial class ReservationListView : UserControl
    {
        /// <summary>
        /// One shared instance, used only to turn the stored DetailWidth into a GridLength.
        /// </summary>
        private static readonly DoubleToGridLengthConverter _widthConverter = new DoubleToGridLengthConverter();

        public ReservationListView()
        {
            InitializeComponent();
            ThemeScope.Attach(this);

            RootGrid.SizeChanged += RootGrid_SizeChanged;
            DataContextChanged += ReservationListView_DataContextChanged;
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DetailCol == null) return;
            // The cap is half the grid width but never below 280: a 400-wide grid gives max(280,
            // 200) = 280, and a 1000-wide grid gives 500.
            DetailCol.MaxWidth = Math.Max(280, e.NewSize.Width * 0.50);
        }

        private void ReservationListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing stops a replaced view model from still resizing this view's column.
            if (e.OldValue is ReservationListViewModel oldVm)
                oldVm.PropertyChanged -= Vm_PropertyChanged;

            if (e.NewValue is ReservationListViewModel newVm)
            {
                newVm.PropertyChanged += Vm_PropertyChanged;
                // No SelectedRow change fires for a newly assigned view model, so the column state
                // is applied here right away.
                UpdateDetailColumn(newVm);
            }
        }

        // PreviewKeyDown fires on the TextBox before its event bubbles to the
        // ThreadComposer Border, avoiding interference with the focus wrapper's handlers.
        private void DraftBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Plain Enter falls through to the box; any modifier set that includes Ctrl passes, so
            // Ctrl+Shift+Enter also sends.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;

            if (!(DataContext is ReservationListViewModel vm)) return;
            var cmd = vm.SendHistoryCommentCommand;
            if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
            // Ctrl+Enter is consumed even when the command cannot run, so it never reaches the box
            // as a keystroke.
            e.Handled = true;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ReservationListViewModel.SelectedRow) &&
                DataContext is ReservationListViewModel vm)
                UpdateDetailColumn(vm);
        }

        private void UpdateDetailColumn(ReservationListViewModel vm)
        {
            if (DetailCol == null) return;

            if (vm.SelectedRow == null)
            {
                // MinWidth is cleared first, otherwise a MinWidth of 280 would keep the hidden
                // column visible.
                DetailCol.MinWidth = 0;
                DetailCol.Width = new GridLength(0);
            }
            else
            {
                DetailCol.MinWidth = 280;
                DetailCol.Width = (GridLength)_widthConverter.Convert(
                    vm.DetailWidth, typeof(GridLength), null, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private void DetailSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (!(DataContext is ReservationListViewModel vm)) return;
            // A hidden column has ActualWidth 0, and storing that value would collapse the column
            // at the next selection.
            if (DetailCol?.ActualWidth > 0)
                vm.DetailWidth = DetailCol.ActualWidth;
        }

        // In-place editing snapshot. This branch only handles the two
        // inline-editable columns (Number, HostType); the VM's CanEditIdentityNow
        // gate is checked here to abort the edit instead of letting it commit.
        private (string Number, string HostType) _snap;

        private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!(e.Row.Item is ReservationEntry entry)) return;
            // The snapshot is taken for every column before the column filter, so it always holds
            // the values of the row now being edited.
            _snap = (entry.Number, entry.HostType);

            if (e.Column != ColRsvNumber && e.Column != ColHost) return;

            // The edit is cancelled unless the view model allows identity edits for this entry,
            // the row is the selected one, and the selection is in the active document.
            if (!(DataContext is ReservationListViewModel vm) || !vm.CanEditIdentityNow(entry) || !ReferenceEquals(entry, vm.SelectedRow) || !vm.SelectedIsInActiveDoc)
                e.Cancel = true;
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;
            if (!(e.Row.Item is ReservationEntry entry)) return;
            if (!(DataContext is ReservationListViewModel vm)) return;

            if (e.Column == ColRsvNumber)
            {
                var typed = entry.Number;
                // An unchanged number commits nothing.
                if (typed != _snap.Number)
                {
                    // IsNumberTaken checks the typed number against the other rows.
                    if (vm.IsNumberTaken(entry, typed))
                    {
                        entry.Number = _snap.Number;
                        // The value is restored at once, but the warning is queued on the
                        // dispatcher so it opens after this edit-ending handler has returned.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Resource key exposes '{0}' as the rejected
                            // number — the user fixes the input cell in-line
                            // so no further navigation is needed here.
                            MessageDialog.Warning(
                                string.Format(LocalizationService.GetString("Msg_DuplicateNumber"), typed),
                                "Lordador Synthesis",
                                null);
                        }));
                    }
                    else vm.CommitChange(entry, "ELTELOR_OPENING_NUMBER", _snap.Number, typed);
                }
            }
            else if (e.Column == ColHost)
            {
                // A host type change is committed only when it differs from the value snapshotted
                // at the start of the edit.
                if (entry.HostType != _snap.HostType)
                    vm.CommitChange(entry, "ELTELOR_OPENING_HOST", _snap.HostType, entry.HostType);
            }
        }
    }
}
