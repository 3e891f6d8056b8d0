/*
 * Loads the dashboard control's XAML, then attaches the built control to ThemeScope.
 */
using System.Windows.Controls;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
        }
    }
}
