using System.Windows;
using SmartBrowse.UI.Views;

namespace SmartBrowse.UI.Upgrade
{
    /// <summary>
    /// The free-tier upgrade panel: a short pitch, value bullets, and one Upgrade button.
    /// Always a fresh instance — it carries the pitch of exactly one blocked action.
    /// </summary>
    public partial class UpgradeWindow : BrowserWindowBase
    {
        public UpgradeWindow(UpgradeOverlayViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // Hides the demo button as well when no view model was passed, so a null vm leaves no
            // broken control.
            CloseButton.Click += (_, _) => Close();
            // Hide "Watch the demo" when there is no demo link.
            DemoButton.Visibility = vm != null && vm.HasDemo ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
