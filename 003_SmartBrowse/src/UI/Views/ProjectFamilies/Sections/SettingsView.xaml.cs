using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace SmartBrowse.UI.Views.ProjectFamilies.Sections
{
    /// <summary>
    /// The in-window Settings section: a left nav of radio buttons beside the General, Cache,
    /// Appearance and Licence groups.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView() => InitializeComponent();

        /// <summary>
        /// A left-nav radio scrolls the group named by its Tag into view.
        /// </summary>
        private void OnSettingsNavChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tag must match an x:Name in this view exactly; a Tag that matches no element is
                // silently ignored, so renaming a group means updating its radio Tag too.
                if (sender is FrameworkElement fe
                    && fe.Tag is string name
                    && FindName(name) is FrameworkElement target)
                    target.BringIntoView();
            }
            catch (Exception ex) { Log.Error(ex, "Settings nav scroll failed"); }
        }
    }
}
