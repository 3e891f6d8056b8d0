using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Account
{
    /// <summary>
    /// One product in the suite footer of the Account page: tile, name, copy, an access badge
    /// and an action that opens the product's site. The mobile-only Report app never shows an
    /// access badge. Tile/name/copy come from the shared mark catalog.
    /// </summary>
    public sealed class SuiteProductViewModel : ObservableObject
    {
        private readonly AccountProductMark _mark;

        public SuiteProductViewModel(string id, bool? hasAccess, System.Action<string> openSite)
        {
            _mark = AccountProductCatalog.For(id);
            // The Report app is mobile-only, so access badges never show for it whatever the fact
            // says.
            IsMobile = id == AccountBlockRules.Report;
            // A null access fact (no overview yet) shows neither badge; only true or false choose
            // one.
            HasAccess = hasAccess == true && !IsMobile;
            ShowNoAccess = hasAccess == false && !IsMobile;
            OpenCommand = new RelayCommand(() => openSite(_mark.SitePath));
        }

        public string Name => _mark.LongName;
        public Brush Tile => _mark.Tile;
        public Geometry Icon => _mark.Icon;
        public bool HasAccess { get; }
        public bool IsMobile { get; }
        public bool ShowNoAccess { get; }
        public string Tagline => Localizer.Instance[_mark.TaglineKey];
        public string Description => Localizer.Instance[_mark.DescriptionKey];
        /// <summary>
        /// Depends on HasAccess: owners of the product get "Learn more", everyone else "Discover".
        /// </summary>
        public string ActionLabel => Localizer.Instance[HasAccess ? "Account_LearnMore" : "Account_Discover"];
        public ICommand OpenCommand { get; }

        /// <summary>
        /// Call after a language switch so the localized copy refreshes; Name comes from the
        /// catalog and is not raised.
        /// </summary>
        public void RaiseLocalized()
        {
            OnPropertyChanged(nameof(Tagline));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(ActionLabel));
        }
    }
}
