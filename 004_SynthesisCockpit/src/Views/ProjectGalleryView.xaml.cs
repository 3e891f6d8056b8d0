using System.Windows.Controls;
using SynthesisCockpit.Helpers;

namespace SynthesisCockpit.Views
{
    public partial class ProjectGalleryView : UserControl
    {
        public ProjectGalleryView()
        {
            // Attaches its own theme scope because it is hosted inside the MainPanel window.
            InitializeComponent();
            // This view moves INTO the separate MainPanel window
            // (embedded = true), which gives it its own scope root.
            ThemeScope.Attach(this);
        }
    }
}
