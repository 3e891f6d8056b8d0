/*
 * Builds one Account-page product block from an AccountProduct. The block state is computed once
 * by AccountBlockRules.For and the product mark comes from AccountProductCatalog; the state, kind,
 * role, manage and "+N" properties read from those two and never change. Members become avatar
 * view models that share the block's image loader and superseded callback. The Manage and Discover
 * commands pass a path to openSite: ManagePath from the state and SitePath from the mark. The org
 * logo loads the same way as avatars, and OrgInitials stand in until it arrives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.Account
{
    /// <summary>
    /// One product block on the Account page.
    /// Tile, name, org header, and — per state — team avatars, projects or a "no access" line.
    /// State/membership facts live in <see cref="AccountBlockRules"/>; brush and glyph come
    /// from the product mark catalog.
    /// </summary>
    public sealed class ProductBlockViewModel : ObservableObject
    {
        private readonly AccountProduct _p;
        private readonly AccountBlockState _s;
        private readonly AccountProductMark _mark;

        public ProductBlockViewModel(AccountProduct p, CloudImageLoader images, System.Func<bool> superseded,
            System.Action<string> openSite)
        {
            _p = p;
            _s = AccountBlockRules.For(p);
            _mark = AccountProductCatalog.For(p.Product);
            // Avatars are built for every member the payload returned, whatever the block kind;
            // MoreCount covers the rest, so a MemberCount of 12 with 5 members returned gives
            // "+7".
            Members = p.Members.Select(m => new AccountTeamMemberViewModel(m, images, superseded)).ToList();
            ManageCommand = new RelayCommand(() => openSite(_s.ManagePath));
            DiscoverCommand = new RelayCommand(() => openSite(_mark.SitePath));
            OrgInitials = AccountBlockRules.Initials(p.OrgName);
            // The cache key uses OrgId, while the download uses the logo URL; without a URL the
            // block keeps OrgInitials.
            if (!string.IsNullOrEmpty(p.OrgLogoUrl))
                images.Load("logo:" + p.OrgId, p.OrgLogoUrl, 48, img =>
                {
                    OrgLogo = img;
                    OnPropertyChanged(nameof(OrgLogo));
                    OnPropertyChanged(nameof(HasOrgLogo));
                }, superseded);
        }

        public string Title => _mark.ShortName;
        public Brush Tile => _mark.Tile;
        public Geometry Icon => _mark.Icon;

        public bool IsTeam => _s.Kind == AccountBlockKind.Team;
        public bool IsProjects => _s.Kind == AccountBlockKind.Projects;
        public bool IsNoAccess => _s.Kind == AccountBlockKind.NoAccess;

        public string OrgName => _p.OrgName;
        public string OrgInitials { get; }
        public ImageSource OrgLogo { get; private set; }
        public bool HasOrgLogo => OrgLogo != null;
        /// <summary>
        /// For Synthesis the org name goes through the "team of" format; every product then appends
        /// " · " and the member count formatted into Account_MembersCount.
        /// </summary>
        public string CompanyLine => (_p.Product == AccountBlockRules.Synthesis
                                        ? string.Format(Localizer.Instance["Account_SynthesisTeamOf"], _p.OrgName)
                                        : _p.OrgName)
                                     + " · " + string.Format(Localizer.Instance["Account_MembersCount"], _p.MemberCount);

        public bool IsInactive => _s.IsInactive;
        /// <summary>
        /// At block level both "admin" and "owner" count as a manager role, whereas a member avatar
        /// counts only "admin".
        /// </summary>
        public bool IsManagerRole => _p.MyRole == "admin" || _p.MyRole == "owner";
        /// <summary>
        /// An inactive block shows the inactive phrase in place of the role. RoleKey is null
        /// outside Team mode, so the contributor key is the fallback.
        /// </summary>
        public string RolePill => _s.IsInactive
            ? Localizer.Instance["Account_AccessInactive"]
            : string.Format(Localizer.Instance["Account_RoleYou"], Localizer.Instance[_s.RoleKey ?? "Account_RoleContributor"]);

        public bool ShowManage => _s.ShowManage;
        public ICommand ManageCommand { get; }
        public ICommand DiscoverCommand { get; }

        public IReadOnlyList<AccountTeamMemberViewModel> Members { get; }
        public bool HasMore => _s.HasMore;
        public string MoreText => "+" + _s.MoreCount;

        public string ProjectsLine => string.Format(Localizer.Instance["Account_InvitedProjects"], _s.ProjectCount);
        /// <summary>
        /// NoAccessKey is set only in NoAccess mode, so other blocks get an empty string; the
        /// phrase is formatted with the product's short name.
        /// </summary>
        public string NoAccessText => _s.NoAccessKey == null
            ? string.Empty
            : string.Format(Localizer.Instance[_s.NoAccessKey], _mark.ShortName);

        /// <summary>
        /// Raises only the texts built through Localizer, then forwards the call to each member so
        /// their role lines follow the new language.
        /// </summary>
        public void RaiseLocalized()
        {
            OnPropertyChanged(nameof(CompanyLine));
            OnPropertyChanged(nameof(RolePill));
            OnPropertyChanged(nameof(ProjectsLine));
            OnPropertyChanged(nameof(NoAccessText));
            foreach (var m in Members) m.RaiseLocalized();
        }
    }
}
