using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Views
{
    /// <summary>
    /// Picker for the reservation to link; leaving without confirming means
    /// "do not link".
    /// </summary>
    public partial class LinkReservationDialog : Window
    {
        private readonly LinkReservationViewModel _vm;

        public LinkReservationDialog(LinkReservationViewModel vm)
        {
            _vm = vm ?? throw new System.ArgumentNullException(nameof(vm));
            InitializeComponent();
            ThemeScope.Attach(this);
            DataContext = vm;
        }

        private void LinkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same CanLink guard as the double-click path, so a disabled state cannot be bypassed
            // by either route.
            if (!_vm.CanLink) return;
            CloseWith(true);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => CloseWith(false);

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks on the item that is already selected confirm, so a double-click
            // cannot link a row the view model has not selected.
            if (!(sender is ListBox list) || !(e.OriginalSource is DependencyObject origin)) return;
            // Walk up to the item the double-click landed on; ignore clicks
            // that did not land on an item.
            if (!(ItemsControl.ContainerFromElement(list, origin) is ListBoxItem item)) return;
            // The item's DataContext must be the very object held as SelectedItem, compared by
            // reference.
            if (!ReferenceEquals(item.DataContext, _vm.SelectedItem)) return;
            if (_vm.CanLink) CloseWith(true);
        }

        private void CloseWith(bool confirmed)
        {
            // DialogResult throws if the window is not shown modally — close
            // instead so the same handler serves every launch path.
            try { DialogResult = confirmed; }
            catch (System.InvalidOperationException) { Close(); }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws if the left button is already up by the time it runs; that failure
            // is ignored.
            try { DragMove(); } catch { }
        }
    }
}
