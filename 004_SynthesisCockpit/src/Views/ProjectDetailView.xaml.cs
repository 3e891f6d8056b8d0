using System.Windows.Controls;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Views
{
    public partial class ProjectDetailView : UserControl
    {
        public ProjectDetailView()
        {
            // Attaches its own theme scope because it is hosted inside the MainPanel window.
            InitializeComponent();
            // This view moves INTO the separate MainPanel window
            // (embedded = true), so it attaches its own theme scope.
            ThemeScope.Attach(this);
        }
    }
}
