/*
 * A family card's view model wraps a CloudFamilyItem model and turns it into display text. Like,
 * like-count, save and comment-count state live in observable fields, and each change is written
 * back into the model. Select and download callbacks come in through the constructor, while the
 * owner opener and hover preloader are set later by the host. Every callback's exception is logged
 * and swallowed. Computed text raises no change notice of its own, so the host calls
 * BumpDownloads, RefreshRating or RaiseLocalized after changing the model or the language.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

public sealed partial class CloudFamilyItemViewModel : ObservableObject
{
    private readonly Action<CloudFamilyItemViewModel> _select;
    private readonly Func<CloudFamilyItemViewModel, Task> _download;

    // Lazily-loaded by the shared CloudImageLoader.
    [ObservableProperty]
    private System.Windows.Media.ImageSource _preview;

    // Multi-select state (the grid's toggle).
    [ObservableProperty]
    private bool _isSelected;

    // Like state, mirrored into the model.
    [ObservableProperty]
    private bool _isLiked;

    [ObservableProperty]
    private int _likesCount;

    // Save (bookmark) state, mirrored into the model.
    [ObservableProperty]
    private bool _isSaved;

    // Comments count, mirrored into the model.
    [ObservableProperty]
    private int _commentsCount;

    /// <summary>
    /// A null model is replaced by an empty one so every getter can read it. The backing fields are
    /// set directly so the generated change hooks don't fire during construction.
    /// </summary>
    public CloudFamilyItemViewModel(CloudFamilyItem model, Action<CloudFamilyItemViewModel> select,
                                    Func<CloudFamilyItemViewModel, Task> download)
    {
        Model = model ?? new CloudFamilyItem();
        _select = select;
        _download = download;
        _isLiked = Model.ILiked;
        _likesCount = Model.LikesCount;
        _isSaved = Model.ISaved;
        _commentsCount = Model.CommentsCount;
    }

    public CloudFamilyItem Model { get; }

    public string Id => Model.Id;
    public string Name => Model.Name;
    public string ManufacturerId => Model.ManufacturerId;
    public string ManufacturerName => Model.ManufacturerName;

    /// <summary>Localized category pill ("Profilé", "Structure"…).</summary>
    public string CategoryLabel => ManufacturerCategories.LocalizedLabel(Model.Category);

    /// <summary>Card subtitle: creator name, plus the category when known.</summary>
    public string SubtitleText
    {
        // An empty category gives the manufacturer name alone, and an empty name gives the
        // category alone. When both are present they are joined, so a name N and the category
        // Structure give "N · Structure".
        get
        {
            string category = CategoryLabel;
            if (string.IsNullOrEmpty(category)) return Model.ManufacturerName ?? string.Empty;
            if (string.IsNullOrEmpty(Model.ManufacturerName)) return category;
            return Model.ManufacturerName + " · " + category;
        }
    }

    /// <summary>Revit version for the pill (generic families carry their minimum version).</summary>
    private string DisplayRevitVersion => !string.IsNullOrEmpty(Model.ManufacturerId) || string.IsNullOrEmpty(Model.MinRevitVersion)
        ? Model.RevitVersion : Model.MinRevitVersion;

    /// <summary>
    /// The pill shows MinRevitVersion only for families without a ManufacturerId that have one set.
    /// Every other family shows RevitVersion.
    /// </summary>
    public bool HasRevit => !string.IsNullOrEmpty(DisplayRevitVersion);

    public string RevitText => HasRevit
        ? CloudText.LF("Cloud_RevitVersion", DisplayRevitVersion) : string.Empty;

    public bool HasRating => Model.RatingCount > 0;

    /// <summary>
    /// Invariant culture keeps a dot separator in every UI language, so 4.27 shows as "4.3". With
    /// zero ratings a dash is shown instead of "0.0".
    /// </summary>
    public string RatingText => HasRating
        ? Model.RatingAverage.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "–";

    public string DownloadsText => CompactNumber.Format(Model.Downloads);

    public string LikesText => CompactNumber.Format(LikesCount);

    public bool IsNew => CloudBadges.IsNew(Model.CreatedAt, DateTime.UtcNow);

    /// <summary>Key of the shared-assets vector icon ("Mfg.triangle"…) used as fallback thumbnail.</summary>
    public string ThumbIconKey => "Mfg." + (string.IsNullOrEmpty(Model.ThumbKey) ? "generique" : Model.ThumbKey);

    /// <summary>Optional first gallery image (lazily loaded by the cloud tab).</summary>
    public string ThumbnailUrl => Model.ThumbnailUrl;

    public bool HasPreview => Preview != null;

    // Creator links: the owner opener and the hover preloader stay inert
    // until a host sets them.
    private Action<CloudFamilyItemViewModel> _ownerOpener;
    /// <summary>
    /// The setter raises HasOwnerLink because that flag depends on whether an opener is set.
    /// </summary>
    public Action<CloudFamilyItemViewModel> OwnerOpener
    {
        get => _ownerOpener;
        set { _ownerOpener = value; OnPropertyChanged(nameof(HasOwnerLink)); }
    }

    // Falls back to the @handle when no owner name is set.
    public string OwnerText => string.IsNullOrWhiteSpace(Model.OwnerName)
        ? CreatorDirectory.HandleText(Model.OwnerHandle) : Model.OwnerName;
    /// <summary>
    /// The link needs an opener, an owner id and non-empty text, whether that text is a name or a
    /// handle.
    /// </summary>
    public bool HasOwnerLink => _ownerOpener != null && !string.IsNullOrEmpty(Model.OwnerId) && OwnerText.Length > 0;

    [RelayCommand]
    private void OpenOwner()
    {
        // The guard is checked again here because the command can still run when the link isn't
        // shown.
        if (!HasOwnerLink) return;
        try { _ownerOpener(this); }
        catch (Exception ex) { Log.Error(ex, "Cloud card owner link failed for {Id}", Id); }
    }

    public Action<CloudFamilyItemViewModel> HoverPreloader { get; set; }
    /// <summary>
    /// Preloading is offered only when the gallery has at least one image.
    /// </summary>
    public bool CanPreloadOnHover => HoverPreloader != null && Model.Gallery != null && Model.Gallery.Count > 0;
    public void PreloadOnHover()
    {
        if (!CanPreloadOnHover) return;
        try { HoverPreloader(this); }
        catch (Exception ex) { Log.Error(ex, "Cloud card hover preload failed for {Id}", Id); }
    }

    /// <summary>
    /// This changes the model directly, so DownloadsText must be raised by hand.
    /// </summary>
    public void BumpDownloads()
    {
        Model.Downloads++;
        OnPropertyChanged(nameof(DownloadsText));
    }

    public void RefreshRating()
    {
        OnPropertyChanged(nameof(HasRating));
        OnPropertyChanged(nameof(RatingText));
    }

    /// <summary>
    /// These properties read localized strings, and calling this makes bound text pick up the
    /// current language.
    /// </summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(SubtitleText));
        OnPropertyChanged(nameof(RevitText));
    }

    [RelayCommand]
    private void Select()
    {
        try { _select?.Invoke(this); }
        catch (Exception ex) { Log.Error(ex, "Cloud card selection failed for {Id}", Id); }
    }

    [RelayCommand]
    private async Task Download()
    {
        try
        {
            // With no download callback the command does nothing. Exceptions are logged rather
            // than left to the async command.
            if (_download != null) await _download(this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Cloud card download failed for {Id}", Id);
        }
    }

    /// <summary>
    /// HasPreview is computed from Preview, so it is raised here.
    /// </summary>
    partial void OnPreviewChanged(System.Windows.Media.ImageSource value)
    {
        OnPropertyChanged(nameof(HasPreview));
    }

    partial void OnIsLikedChanged(bool value)
    {
        Model.ILiked = value;
    }

    /// <summary>
    /// LikesText is formatted from LikesCount and would stay stale without this notice.
    /// </summary>
    partial void OnLikesCountChanged(int value)
    {
        Model.LikesCount = value;
        OnPropertyChanged(nameof(LikesText));
    }

    partial void OnIsSavedChanged(bool value)
    {
        Model.ISaved = value;
    }

    partial void OnCommentsCountChanged(int value)
    {
        Model.CommentsCount = value;
    }
}
