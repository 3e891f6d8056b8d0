/*
 * Modal dialog that gathers a new project through NewProjectDialogViewModel and hands the results
 * back through its public properties. The constructor prefills the view model only when at least
 * one host value is given. Create builds the project, lots and users when CanCreate allows it,
 * then sets DialogResult to true, which closes the dialog. Colour swatch buttons inside a popup
 * write their hex value to the lot row that the popup was opened from.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Views
{
    public partial class NewProjectDialog : Window
    {
        private readonly NewProjectDialogViewModel _vm;

        public ProjectBlock? ProjectBlock { get; private set; }
        public List<LotEntry>? Lots { get; private set; }
        public List<UserProfile>? Users { get; private set; }
        public string? SavePath { get; private set; }

        public string WorksetName => "ELTELOR_OPENINGS";

        public NewProjectDialog(string? revitName = null, string? revitNumber = null, string? revitAddress = null)
        {
            InitializeComponent();
            ThemeScope.Attach(this);
            _vm = new NewProjectDialogViewModel();
            // When all three values are null, the view model keeps its own defaults.
            if (revitName is not null || revitNumber is not null || revitAddress is not null)
                _vm.PreFill(revitName, revitNumber, revitAddress);
            DataContext = _vm;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SwatchButton_Click(object sender, RoutedEventArgs e)
        {
            // The swatch colour travels in the button's Tag; a Tag that is not a string makes the
            // click a no-op.
            if (!(sender is Button btn) || !(btn.Tag is string hex)) return;
            DependencyObject? cur = btn;
            while (cur is not null)
            {
                if (cur is Popup popup)
                {
                    // PlacementTarget is the element the popup belongs to, and its DataContext is
                    // the lot row; if it is not a LotRowViewModel, the method still returns at
                    // this first popup without changing anything.
                    if (popup.PlacementTarget is FrameworkElement placementTarget &&
                        placementTarget.DataContext is LotRowViewModel lot)
                    {
                        lot.ColorHex = hex;
                        popup.IsOpen = false;
                    }
                    return;
                }
                // The logical parent is tried first, with the visual parent as a fallback where
                // the logical chain breaks; the walk ends at the first Popup found or at the top
                // of the tree.
                cur = LogicalTreeHelper.GetParent(cur) ?? VisualTreeHelper.GetParent(cur);
            }
        }

        private void CreateAndSave_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.CanCreate) return;

            // Results are stored before DialogResult is set, because setting it closes the dialog
            // and the caller reads them afterwards.
            ProjectBlock = _vm.BuildProject();
            Lots = _vm.BuildLots();
            Users = _vm.BuildUsers();

            DialogResult = true;
        }
    }
}
