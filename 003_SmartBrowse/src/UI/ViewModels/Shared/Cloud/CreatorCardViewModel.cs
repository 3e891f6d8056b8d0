/*
 * Presents one creator profile as a card, with host-supplied callbacks for opening it, for
 * performing a follow or unfollow, and for hearing about the result. ToggleFollow sets a busy
 * flag, flips Following and Followers at once, awaits the follow callback, and then either applies
 * the confirmed state or restores the old values and shows an error text. Update swaps in a fresh
 * profile for the same creator but keeps a pending toggle's state. The Following and Followers
 * hooks write back into the profile, so the card and its model stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One manufacturer as a Creators-grid card. A busy flag keeps Follow idle until
/// the toggle has been answered.
/// </summary>
public sealed partial class CreatorCardViewModel : ObservableObject
{
    private readonly Action<CreatorCardViewModel> _open;
    /// <summary>
    /// The bool passed is the target state. A null delegate or a null result is treated as a
    /// failure by ToggleFollow.
    /// </summary>
    private readonly Func<CreatorCardViewModel, bool, Task<CloudResult<CreatorFollowState>>> _follow;
    private readonly Action<CreatorCardViewModel> _followChanged;
    /// <summary>
    /// Not readonly because Update replaces it; most computed properties read it directly, which is
    /// why every replacement is followed by RaiseAllModel.
    /// </summary>
    private CreatorProfile _model;

    public CreatorCardViewModel(CreatorProfile model,
        Action<CreatorCardViewModel> open,
        Func<CreatorCardViewModel, bool, Task<CloudResult<CreatorFollowState>>> follow,
        Action<CreatorCardViewModel> followChanged = null)
    {
        _model = model ?? new CreatorProfile();
        _open = open;
        _follow = follow;
        _followChanged = followChanged;
        // Seeding the backing fields directly keeps the write-back hooks from running during
        // construction.
        _following = _model.IFollow;
        _followers = _model.FollowerCount;
        // A darker gradient of the creator's colour stands in for a missing cover image.
        var seed = ParseColor(CloudJson.ColorFor(_model.UserId));
        // Each channel is scaled to 45% and truncated by the byte cast; a seed of (200, 100, 50)
        // gives an end colour of (90, 45, 22).
        var end = Color.FromRgb(
            (byte)(seed.R * 0.45),
            (byte)(seed.G * 0.45),
            (byte)(seed.B * 0.45));
        // The third argument is the gradient angle in degrees.
        CoverFallback = Freeze(new LinearGradientBrush(seed, end, 20));
    }

    /// <summary>The wire model this card was built from.</summary>
    public CreatorProfile Model => _model;

    /// <summary>Applies a freshly fetched model for the same creator.</summary>
    public void Update(CreatorProfile fresh)
    {
        // Profiles for a different creator, and null, are ignored.
        if (fresh == null || fresh.UserId != _model.UserId)
        {
            return;
        }
        _model = fresh;
        // While a toggle is in flight the fresh values would overwrite its optimistic state, so
        // the fresh model is given the pending Following value instead.
        if (!IsFollowBusy)
        {
            Following = fresh.IFollow;
            Followers = fresh.FollowerCount;
        }
        else
        {
            fresh.IFollow = Following; // keep the state the pending toggle is working on
        }
        // Only an empty cover URL clears the image; otherwise the cover already loaded stays.
        if (string.IsNullOrEmpty(fresh.CoverUrl))
        {
            Cover = null;
        }
        // The computed properties read _model directly, so none of them notifies until this raises
        // them.
        RaiseAllModel();
    }

    public string UserId => _model.UserId;

    public string DisplayName =>
        !string.IsNullOrWhiteSpace(_model.DisplayName) ? _model.DisplayName : HandleText;

    public string HandleText => CreatorDirectory.HandleText(_model.Handle);
    public bool HasHandle => HandleText.Length > 0;
    public string Initials => CloudText.Initials(DisplayName);
    public bool IsMe => _model.IsMe;
    public bool CanFollow => !IsMe;

    public Brush CoverFallback { get; }

    [ObservableProperty]
    private ImageSource _avatar;

    public bool HasAvatar => Avatar != null;

    /// <summary>The avatar as a frozen ImageBrush, built once whenever the avatar is set.</summary>
    public Brush AvatarBrush { get; private set; }

    [ObservableProperty]
    private ImageSource _cover;

    public bool HasCover => Cover != null;

    public string Headline => (_model.Headline ?? string.Empty).Trim();
    public bool HasHeadline => Headline.Length > 0;

    public string MetaText => CreatorDirectory.JoinParts(_model.OrgLabel, _model.City);
    public bool HasMeta => MetaText.Length > 0;

    public string Bio => (_model.Bio ?? string.Empty).Trim();
    public bool HasBio => Bio.Length > 0;

    /// <summary>
    /// Localized specialty labels for display, in their stored order.
    /// </summary>
    public IReadOnlyList<string> SpecialtyLabels =>
        (_model.Specialties ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(ManufacturerCategories.LocalizedLabel).ToList();

    public bool HasSpecialties => SpecialtyLabels.Count > 0;

    public string BadgeText
    {
        get
        {
            // A null key means no badge, which yields empty text and makes HasBadge false.
            var key = CreatorDirectory.BadgeKey(_model.Badge);
            return key != null ? CloudText.L(key) : string.Empty;
        }
    }

    public bool HasBadge => BadgeText.Length > 0;

    /// <summary>
    /// A default JoinedAt is treated as unknown and shows nothing; otherwise the value is converted
    /// to local time before month-and-year formatting.
    /// </summary>
    public string JoinedText => _model.JoinedAt == default
        ? string.Empty
        : CloudText.LF("Comm_Cr_JoinedSince", CloudText.MonthYear(_model.JoinedAt.ToLocalTime()));

    public bool HasJoined => JoinedText.Length > 0;

    public int FamiliesCount => _model.FamiliesOnline;
    public string FamiliesText => FamiliesCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string DownloadsText => CompactNumber.Format(_model.DownloadsTotal);
    /// <summary>
    /// Uses the UI culture's group separators, which is why RaiseLocalized re-raises it, while
    /// FamiliesText stays invariant.
    /// </summary>
    public string DownloadsFullText => _model.DownloadsTotal.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture);

    /// <summary>False while nothing is rated - the caller shows the marker text, not a zero.</summary>
    public bool HasRating => _model.RatingCount > 0;
    /// <summary>
    /// Formats to one decimal place, so an average of 4.26 shows "4.3".
    /// </summary>
    public string RatingText => HasRating
        ? _model.RatingAverage.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
        : "–";

    [ObservableProperty]
    private int _followers;

    [ObservableProperty]
    private bool _following;

    [ObservableProperty]
    private bool _isFollowBusy;

    public string FollowLabel => CloudText.L(Following ? "Action_Following" : "Action_Follow");

    public string FollowersText => CompactNumber.Format(Followers);

    [ObservableProperty] private string _followError = string.Empty;
    public bool HasFollowError => !string.IsNullOrEmpty(FollowError);

    [RelayCommand]
    private void Open()
    {
        try
        {
            _open?.Invoke(this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Open creator {Id} failed", UserId);
        }
    }

    [RelayCommand]
    private async Task ToggleFollow()
    {
        // The busy check blocks a second toggle until the first is answered, and the user's own
        // card cannot be followed.
        if (IsFollowBusy || IsMe)
        {
            return;
        }
        var before = Following;
        var beforeCount = Followers;
        var target = !before;
        // Busy is set before the optimistic flip, so an Update arriving during the await keeps the
        // flipped state.
        IsFollowBusy = true;
        FollowError = string.Empty;
        Following = target;
        // The clamp stops an unfollow from a count of 0 from showing -1.
        Followers = Math.Max(0, beforeCount + (target ? 1 : -1));
        try
        {
            // A missing callback yields a null result, which the next check treats as failure.
            var result = _follow != null ? await _follow(this, target) : null;
            if (result == null || !result.Ok)
            {
                Following = before;
                Followers = beforeCount;
                FollowError = FollowErrorText(result?.ErrorCode);
                return;
            }
            // The server's answer replaces the optimistic state; the count is replaced only when
            // the result reports one, otherwise the optimistic count stays.
            Following = result.Value.Following;
            if (result.Value.HasFollowerCount)
            {
                Followers = result.Value.FollowerCount;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Follow toggle failed for creator {Id}", UserId);
            Following = before;
            Followers = beforeCount;
            // Any exception is shown as a network error through the same code mapping.
            FollowError = FollowErrorText("network");
        }
        finally
        {
            // The finally block also runs after the failure return, so the busy flag is always
            // cleared and the host is told the final state, whether confirmed or restored. A
            // throwing host callback is logged and not rethrown.
            IsFollowBusy = false;
            // Let the host carry the confirmed state to the page's other surfaces.
            try { _followChanged?.Invoke(this); }
            catch (Exception ex) { Log.Error(ex, "Creator follow change propagation failed for {Id}", UserId); }
        }
    }

    private static string FollowErrorText(string code)
    {
        // A null code is treated as empty; two codes have their own texts and every other code
        // goes to CloudText.ErrorMessage.
        switch (code ?? string.Empty)
        {
            case "creator_not_followable":
                return CloudText.L("Comm_Cr_Err_NotFollowable");
            case "cannot_follow_self":
                return CloudText.L("Comm_Cr_Err_Self");
            default:
                return CloudText.ErrorMessage(code);
        }
    }

    /// <summary>Re-emits the computed strings after a live language change.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(FollowLabel));
        OnPropertyChanged(nameof(SpecialtyLabels));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(JoinedText));
        OnPropertyChanged(nameof(DownloadsFullText));
    }

    private void RaiseAllModel()
    {
        // Followers and Following are not in this list because Update sets them through their
        // properties, which raise their own notifications.
        foreach (var name in new[]
        {
            nameof(DisplayName), nameof(HandleText), nameof(HasHandle), nameof(Initials), nameof(IsMe), nameof(CanFollow),
            nameof(Headline), nameof(HasHeadline), nameof(MetaText), nameof(HasMeta), nameof(Bio), nameof(HasBio),
            nameof(SpecialtyLabels), nameof(HasSpecialties), nameof(BadgeText), nameof(HasBadge), nameof(JoinedText), nameof(HasJoined),
            nameof(FamiliesCount), nameof(FamiliesText), nameof(DownloadsText), nameof(DownloadsFullText), nameof(HasRating), nameof(RatingText)
        })
        {
            OnPropertyChanged(name);
        }
    }

    private static Color ParseColor(string hex)
    {
        try
        {
            // An empty value uses a fixed fallback colour, and a FormatException from a malformed
            // string returns that same colour.
            return (Color)ColorConverter.ConvertFromString(
                string.IsNullOrEmpty(hex) ? "#1A1A2E" : hex);
        }
        catch (FormatException)
        {
            return Color.FromRgb(0x1A, 0x1A, 0x2E);
        }
    }

    /// <summary>
    /// Freezes when possible and returns the same instance, so it can wrap a constructor call
    /// inline.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        if (b.CanFreeze)
        {
            b.Freeze();
        }
        return b;
    }

    partial void OnAvatarChanged(ImageSource value)
    {
        // The brush is rebuilt on each avatar change, and a null avatar clears it.
        AvatarBrush = value != null
            ? Freeze(new ImageBrush(value) { Stretch = Stretch.UniformToFill })
            : null;
        OnPropertyChanged(nameof(AvatarBrush));
        OnPropertyChanged(nameof(HasAvatar));
    }

    partial void OnCoverChanged(ImageSource value)
    {
        OnPropertyChanged(nameof(HasCover));
    }

    partial void OnFollowersChanged(int value)
    {
        // Writing back keeps Model current for callers that read it and for the pending-state
        // carry-over in Update.
        _model.FollowerCount = value;
        OnPropertyChanged(nameof(FollowersText));
    }

    partial void OnFollowingChanged(bool value)
    {
        _model.IFollow = value;
        OnPropertyChanged(nameof(FollowLabel));
    }

    partial void OnFollowErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasFollowError));
    }
}
