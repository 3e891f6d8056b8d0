using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;
using Serilog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SynthesisCockpit.Views
{
    public partial class SettingsView : UserControl
    {
        private SettingsViewModel _vm;

        public SettingsView()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
            Loaded += OnLoaded;
            // View-scoped list edit mode must not survive hide/reopen.
            Unloaded += (_, __) => Detach();
        }

        // DataContext is set after construction/Loaded and may be replaced by a
        // shell rebuild: rebind the anchor subscription and view-active flag.
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsViewModel;
            // The same ViewModel on reload: only restore the active flag, without subscribing
            // again to the anchor event.
            if (ReferenceEquals(vm, _vm))
            {
                _vm?.SetViewActive(true);
                return;
            }
            // Unhooks any earlier ViewModel before taking the new one, so one anchor request never
            // scrolls twice.
            Detach();
            _vm = vm;
            if (_vm != null)
            {
                _vm.AnchorRequested += OnAnchorRequested;
                _vm.SetViewActive(true);
            }
        }

        private void Detach()
        {
            if (_vm == null) return;
            _vm.AnchorRequested -= OnAnchorRequested;
            _vm.SetViewActive(false);
            _vm = null;
        }

        private void OnAnchorRequested(object sender, string anchor)
        {
            FrameworkElement target = ElementFor(anchor);
            if (target == null || Scroller == null) return;
            try
            {
                // Y is the target's position relative to the scroller's viewport, not to its
                // content, so the current offset is added to it.
                var y = target
                    .TransformToAncestor(Scroller)
                    .Transform(new Point(0, 0)).Y;
                // Small offset so the section header is not flush against
                // the viewport edge. Negative results collapse to 0 so the
                // first sections still scroll all the way back to the top.
                var offset = Math.Max(0, Scroller.VerticalOffset + y - 12);
                // Match the existing top padding on the content panel so the
                // first section snaps back fully when the target is near top.
                if (offset < ContentPanel.Margin.Top) offset = 0;
                Scroller.ScrollToVerticalOffset(offset);
            }
            catch (InvalidOperationException) { /* not yet measured */ }
        }

        private FrameworkElement ElementFor(string anchor)
        {
            switch (anchor)
            {
                case "lots":       return AnchorLots;
                case "families":   return AnchorFamilies;
                case "appearance": return AnchorAppearance;
                case "about":      return AnchorAbout;
                // Unknown or null anchors go to the project section.
                default:           return AnchorProject;
            }
        }
    }
}
