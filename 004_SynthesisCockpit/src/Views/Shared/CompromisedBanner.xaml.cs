using SynthesisCockpit.Helpers;
using SynthesisCockpit.ViewModels;
using System.Windows.Controls;

namespace SynthesisCockpit.Views.Shared
{
    /// <summary>
    /// Bannière "Mode Suspect" — la visibilité est pilotée
    /// par CompromisedBannerViewModel.
    /// </summary>
    public partial class CompromisedBanner : UserControl
    {
        public CompromisedBanner()
        {
            InitializeComponent();
            ThemeScope.Attach(this);
            // Every banner binds to the one shared view model instance, so all banners show and
            // hide together.
            DataContext = CompromisedBannerViewModel.Instance;
        }
    }
}
