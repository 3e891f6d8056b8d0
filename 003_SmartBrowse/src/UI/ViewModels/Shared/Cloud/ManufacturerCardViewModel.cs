using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Logic.Cloud;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// A Cloud brand: logo + welcome cover + the "about" stats, in the visual language
/// of the Smart Browse 2.0 manufacturer detail. Presentation-only wrapper around
/// <see cref="CloudManufacturer"/>; follow/logo state refreshes in place.
/// </summary>
public sealed partial class ManufacturerCardViewModel : ObservableObject
{
    private const int VisibleTagCount = 3;
    private readonly System.Action<ManufacturerCardViewModel> _open;
    private readonly System.Func<ManufacturerCardViewModel, bool, System.Threading.Tasks.Task<FollowResult?>>? _follow;
    private readonly System.Action<ManufacturerCardViewModel>? _followChanged;

    [ObservableProperty] private ImageSource? _logo;
    [ObservableProperty] private ImageSource? _cover;
    [ObservableProperty] private int _followers;
    [ObservableProperty] private bool _following;
    [ObservableProperty] private bool _isFollowBusy;

    public ManufacturerCardViewModel(
        CloudManufacturer model,
        System.Action<ManufacturerCardViewModel> open,
        System.Func<ManufacturerCardViewModel, bool, System.Threading.Tasks.Task<FollowResult?>>? follow,
        System.Action<ManufacturerCardViewModel>? followChanged = null)
    {
        // A null model is replaced with an empty one, so every property below can read Model
        // without null checks.
        Model = model ?? new CloudManufacturer();
        _open = open;
        _follow = follow;
        _followChanged = followChanged;
        // Backing fields are set directly so construction fires no change handlers and does not
        // write the values back into Model.
        _following = Model.Following;
        _followers = Model.Followers;

        // Both the monogram fill and the cover gradient derive from this one color, so a bad value
        // still yields matching dark tiles.
        var logoColor = ParseColor(Model.LogoBg);
        LogoBrush = Freeze(new SolidColorBrush(logoColor));
        // The Browse 2.0 cover is a dark gradient derived from the brand logo color.
        var coverDark = Color.FromRgb(
            (byte)(logoColor.R * 0.45), (byte)(logoColor.G * 0.45), (byte)(logoColor.B * 0.45));
        // The third argument is a gradient angle in degrees.
        CoverFallback = Freeze(new LinearGradientBrush(logoColor, coverDark, 20));

        // Cut once at construction; a later change to Model.TopTags does not update the chips or
        // the +N count.
        VisibleTags = TagOverflow.Split(
            Model.TopTags, VisibleTagCount, out var hidden);
        TagOverflowCount = hidden;
    }

    /// <summary>The underlying wire model (id/slug for follow + open panel).</summary>
    public CloudManufacturer Model { get; }

    public string Id => Model.Id;

    public string Name => Model.Name;

    /// <summary>Verified badge visible (live feed).</summary>
    public bool Verified => Model.Verified;

    /// <summary>True when the public URL key is known.</summary>
    public bool HasHandle => !string.IsNullOrEmpty(Model.Slug);

    /// <summary>"@slug" handle, or empty.</summary>
    public string HandleText => HasHandle ? "@" + Model.Slug : string.Empty;

    /// <summary>
    /// Handle and category on one line, prototype-style — the category turns a
    /// one-family brand from an empty profile into something that reads as an atelier.
    /// </summary>
    public string HandleCategoryText =>
        HasHandle
            ? HasCategory ? $"{HandleText} · {CategoryLabel}" : HandleText
            : HasCategory ? CategoryLabel : string.Empty;

    public string LogoInitials => Model.LogoInitials;

    /// <summary>Logo monogram tile fill (website brand color).</summary>
    public Brush LogoBrush { get; }

    /// <summary>Cover gradient fallback when no cover image is available.</summary>
    public Brush CoverFallback { get; }

    public bool HasLogo => Logo is not null;

    public bool HasCover => Cover is not null;

    // ── "About" / stats ──────────────────────────────────────────────────

    /// <summary>DominantCategory as a localized label (Structural, HVAC, …).</summary>
    public string CategoryLabel => ManufacturerCategories.LocalizedLabel(Model.DominantCategory);

    public bool HasCategory => !string.IsNullOrEmpty(Model.DominantCategory);

    /// <summary>City + country monogram row (Workshop locality).</summary>
    public string LocationText
    {
        get
        {
            var city = Model.City ?? string.Empty;
            var country = Model.CountryCode ?? string.Empty;
            if (city.Length > 0 && country.Length > 0)
            {
                return city + ", " + country;
            }
            return city.Length > 0 ? city : country;
        }
    }

    public bool HasLocation => LocationText.Length > 0;

    public bool HasPartnerSince => Model.PartnerSince.HasValue;

    /// <summary>"Partner since May 2025" (empty without a date).</summary>
    public string PartnerSinceText => HasPartnerSince
        ? CloudText.LF("MfgW_PartnerSince", CloudText.MonthYear(Model.PartnerSince!.Value))
        : string.Empty;

    public int FamiliesCount => Model.Families?.Count ?? 0;

    public string FamiliesText => FamiliesCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the observable Followers, so OnFollowersChanged must raise this text for the stat to
    /// refresh.
    /// </summary>
    public string FollowersText => CompactNumber.Format(Followers);

    public string DownloadsText => CompactNumber.Format(Model.DownloadsTotal);

    public string DownloadsFullText =>
        Model.DownloadsTotal.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture);

    public bool HasRating => Model.RatingCount > 0;

    public string RatingText => HasRating
        ? Model.Rating.ToString("0.0", CultureInfo.InvariantCulture)
        : "–";

    /// <summary>First tags as visible chips; <see cref="TagOverflowCount"/> is +N.</summary>
    public IReadOnlyList<string> VisibleTags { get; }

    public int TagOverflowCount { get; }

    public bool HasTagOverflow => TagOverflowCount > 0;

    public string TagOverflowText => "+" + TagOverflowCount.ToString(CultureInfo.InvariantCulture);

    public string Description => Model.Description ?? string.Empty;

    public bool HasDescription => Description.Trim().Length > 0;

    public string Website => Model.Website ?? string.Empty;

    public bool HasWebsite => Website.Trim().Length > 0;

    public string Contact => Model.Contact ?? string.Empty;

    public bool HasContact => Contact.Trim().Length > 0;

    /// <summary>Follow button caption ("Follow" / "Following") — resolves LIVE.</summary>
    public string FollowLabel => CloudText.L(Following ? "Action_Following" : "Action_Follow");

    partial void OnLogoChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasLogo));
    }

    partial void OnCoverChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasCover));
    }

    partial void OnFollowersChanged(int value)
    {
        // Writes the change through to the shared model, so a card built later from the same model
        // starts with the new count.
        Model.Followers = value;
        OnPropertyChanged(nameof(FollowersText));
    }

    partial void OnFollowingChanged(bool value)
    {
        Model.Following = value;
        OnPropertyChanged(nameof(FollowLabel));
    }

    [RelayCommand]
    private void Open()
    {
        try
        {
            _open?.Invoke(this);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Open manufacturer {Id} failed", Id);
        }
    }

    /// <summary>
    /// Toggles the signed-in visitor's follow (optimistic; the panel handles sign-in,
    /// and the strip is refreshed through it so every open card agrees).
    /// </summary>
    [RelayCommand]
    private async Task ToggleFollow()
    {
        // A second click while a request is pending is ignored, so two toggles never race and the
        // optimistic value can be rolled back safely.
        if (IsFollowBusy)
        {
            return;
        }
        var before = Following;
        var next = !before;
        IsFollowBusy = true;
        // Optimistic: the button flips at once and is restored to the earlier value if the call
        // returns null, has no follow handler, or throws.
        Following = next;
        try
        {
            var result = _follow is null ? null : await _follow(this, next);
            if (result is not { } r)
            {
                Following = before;
                return;
            }
            // The server's answer replaces the optimistic guess, which also corrects the count
            // when another session changed it.
            Following = r.Following;
            Followers = r.FollowerCount;
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Follow toggle failed for {Brand}", Name);
            Following = before;
        }
        finally
        {
            IsFollowBusy = false;
            // Even a request that threw mid-way may have changed the server's truth,
            // so the refresh is never gated on success.
            try
            {
                _followChanged?.Invoke(this);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Follow change propagation failed for {Brand}", Name);
            }
        }
    }

    /// <summary>Repaints locale-dependent text after a culture switch.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(HandleCategoryText));
        OnPropertyChanged(nameof(PartnerSinceText));
        OnPropertyChanged(nameof(FollowLabel));
        OnPropertyChanged(nameof(DownloadsFullText));
    }

    // Guard so a malformed value degrades to a neutral dark monogram instead of
    // throwing inside a control constructor.
    private static Color ParseColor(string? hex)
    {
        try
        {
            // Unlike the FormatException path, an empty or null value is replaced before parsing
            // with the same neutral color.
            return (Color)ColorConverter.ConvertFromString(string.IsNullOrEmpty(hex) ? "#1A1A2E" : hex!);
        }
        catch (System.FormatException)
        {
            return Color.FromRgb(0x1A, 0x1A, 0x2E);
        }
    }

    private static Brush Freeze(Brush brush)
    {
        // Frozen brushes cannot be changed and can be used from threads other than the one that
        // made them; a brush that cannot freeze is returned as is.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }
        return brush;
    }
}
