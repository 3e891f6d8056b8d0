/*
 * A user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.Shared
{
    public partial class LicenseSettings : UserControl
    {
        public LicenseSettings()
        {
            InitializeComponent();
        }
    }
}
