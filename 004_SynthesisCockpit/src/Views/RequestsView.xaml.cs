/*
 * Code-behind for a requests view that only loads its XAML and attaches the theme scope.
 */
using SynthesisCockpit.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace SynthesisCockpit.Views
{
    public partial class RequestsView : UserControl
    {
        public RequestsView()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
        }
    }
}
