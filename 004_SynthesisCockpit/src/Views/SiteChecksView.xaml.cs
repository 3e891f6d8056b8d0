/*
 * Loads the site checks control's XAML, then attaches the built control to ThemeScope.
 */
using System.Windows.Controls;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Views
{
    public partial class SiteChecksView : UserControl
    {
        public SiteChecksView()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
        }
    }
}
