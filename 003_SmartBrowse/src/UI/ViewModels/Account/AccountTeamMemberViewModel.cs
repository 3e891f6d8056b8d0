/*
 * Wraps one AccountMember as an avatar bubble for a product block. Initials are computed up front
 * from the name. When an avatar URL exists, the photo is requested through the shared
 * CloudImageLoader under the key "avatar:" plus the URL at size 64, and the superseded callback is
 * passed along. On arrival the callback sets Photo and raises Photo and HasPhoto, so the view
 * swaps initials for the image. RoleLine is localized on each read, and RaiseLocalized re-raises
 * it after a language change.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.Account
{
    /// <summary>One member avatar inside a <see cref="ProductBlockViewModel"/> — photo or initials.</summary>
    public sealed class AccountTeamMemberViewModel : ObservableObject
    {
        private readonly AccountMember _m;

        public AccountTeamMemberViewModel(AccountMember m, CloudImageLoader images,
            System.Func<bool> superseded)
        {
            _m = m;
            Initials = AccountBlockRules.Initials(m.Name);
            if (!string.IsNullOrEmpty(m.AvatarUrl))
                images.Load("avatar:" + m.AvatarUrl, m.AvatarUrl, 64, img =>
                {
                    var brush = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
                    // Freezing makes the brush immutable, which WPF requires before a brush can be
                    // used on a thread other than the one that created it.
                    brush.Freeze();
                    Photo = brush;
                    OnPropertyChanged(nameof(Photo));
                    OnPropertyChanged(nameof(HasPhoto));
                }, superseded);
        }

        public string Name => _m.Name;
        public string Initials { get; }

        /// <summary>Null until the photo arrives — the bubble keeps its initials meanwhile.</summary>
        public Brush Photo { get; private set; }
        public bool HasPhoto => Photo != null;

        /// <summary>Only the "admin" role counts as a manager here.</summary>
        public bool IsManagerRole => _m.Role == "admin";
        public string RoleLine
        {
            get
            {
                // A pending invite shows the pending phrase instead of any role word; for a
                // pending member who is also this account, the result is the pending phrase, " · "
                // and the "You" word.
                var role = _m.Pending ? Localizer.Instance["Account_PendingInvite"]
                                      : Localizer.Instance[AccountBlockRules.RoleKeyOf(_m.Role)];
                return _m.IsMe ? role + " · " + Localizer.Instance["Account_You"] : role;
            }
        }

        public void RaiseLocalized() => OnPropertyChanged(nameof(RoleLine));
    }
}
