using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.DalrebexBrowse;

/// <summary>
/// One community-family tile. Mirrors <c>FamilyCardViewModel</c>'s shape
/// (thumb + text, selection) but reads from a <see cref="CloudFamily"/> instead of a local file.
/// </summary>
public partial class CloudFamilyCardViewModel : ObservableObject, IRatableFamily
{
    [ObservableProperty] private ImageSource? _preview;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isVisible = true;
    /// <summary>
    /// Only RateAsync sets this, and only after the invoker returns a result; CurrentUserStars
    /// reads it, and RateAsync raises its change notice.
    /// </summary>
    [ObservableProperty] private int _myStars;

    /// <summary>Binding target for the rating overlay in the tile.</summary>
    public int CurrentUserStars => MyStars;

    /// <summary>Injected by the section ViewModel. Returns the new aggregate, or null on failure/cancel.</summary>
    public Func<string, int, System.Threading.Tasks.Task<RatingResult?>>? RateInvoker;

    public CloudFamilyCardViewModel(CloudFamily model, ImageSource? preview)
    {
        Model = model;
        Preview = preview;
    }

    public CloudFamily Model { get; }

    public string Name => Model.Name;
    public string Category => Model.Category;
    public string CategoryLabel => ManufacturerCategories.LocalizedLabel(Model.Category);
    public string OwnerName => Model.PublishedByName;
    public string OwnerHandle => Model.OwnerHandle;

    /// <summary>Single-letter avatar for the author badge (first letter of the display name).</summary>
    public string OwnerInitial => string.IsNullOrEmpty(Model.PublishedByName)
        ? "?"
        : Model.PublishedByName.Substring(0, 1).ToUpperInvariant();

    public bool IsTeamMember => Model.IsTeamMember;

    public string OwnerText => OwnerName + " " + OwnerHandle;

    public string SizeText => FormatSize(Model.SizeBytes);

    public string DateText
    {
        // Cloud library: prefer the file's last save; fall back to creation, then a placeholder.
        get
        {
            // A default DateTime counts as unset, so a never-saved family falls back to its
            // creation date.
            var d = Model.UpdatedAt != default ? Model.UpdatedAt : Model.CreatedAt;
            // The fixed dd/MM/yy pattern with the invariant culture prints the same text on any
            // machine locale.
            return d == default ? "—" : d.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Folder/location text shown on the tile.</summary>
    public string FolderText
    {
        get => _folderText;
        set => SetProperty(ref _folderText, value);
    }

    private string _folderText = string.Empty;

    private static string FormatSize(long bytes)
    {
        // Zero or a negative size prints "0" with the megabyte unit instead of "0 KB".
        if (bytes <= 0) return "0 " + SizeUnits.MB;
        // Gigabytes always keep one decimal, while MB and KB drop a trailing zero: 1,610,612,736
        // bytes gives "1.5", and exactly 1,048,576 bytes gives "1".
        if (bytes >= 1024L * 1024 * 1024)
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + SizeUnits.GB;
        if (bytes >= 1024L * 1024)
            return (bytes / (1024.0 * 1024)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + SizeUnits.MB;
        return (bytes / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + SizeUnits.KB;
    }

    public string RatingText => Model.RatingAverage.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    public string RatingCountText => $"({Model.RatingCount})";

    // ---- Badge helpers (cloud section — mirrors FamilyViewModel) ----

    /// <summary>Raw count of star votes.</summary>
    public int RatingCount => Model.RatingCount;

    /// <summary>True when this family has at least one star vote.</summary>
    public bool HasRating => RatingCount > 0;

    /// <summary>Star badge text: "★ 4.7" (count shown separately elsewhere).</summary>
    public string RatingBadgeText => "★ " + RatingText;

    /// <summary>Downloads badge: arrow + count.</summary>
    public string DownloadsText => "↓ " + Model.DownloadsCount.ToString();

    /// <summary>Re-raise the rating-derived props after the rating aggregate changes.</summary>
    public void RefreshRating()
    {
        // These getters read Model fields that RateAsync overwrites, so nothing raises on its own;
        // every rating-derived property has to be listed here.
        OnPropertyChanged(nameof(RatingText));
        OnPropertyChanged(nameof(RatingCountText));
        OnPropertyChanged(nameof(RatingCount));
        OnPropertyChanged(nameof(HasRating));
        OnPropertyChanged(nameof(RatingBadgeText));
    }

    /// <summary>Re-raise the name after a rename.</summary>
    public void RefreshName() => OnPropertyChanged(nameof(Name));

    // ---- Governance state (admin stars + deprecation) ----

    /// <summary>Family flagged as recommended.</summary>
    public bool IsRecommended => Model?.IsRecommended == true;
    /// <summary>
    /// The null-conditional reads on Model belong to this governance group only; the other getters
    /// dereference Model directly.
    /// </summary>
    public bool IsDeprecated => Model?.Status == CloudFamilyStatus.Deprecated;
    public string DeprecatedNote => Model?.DeprecatedNote ?? string.Empty;
    public bool HasDeprecatedNote => !string.IsNullOrWhiteSpace(DeprecatedNote);
    /// <summary>
    /// Only a family that is neither recommended nor deprecated may be recommended.
    /// </summary>
    public bool CanRecommend => !IsRecommended && !IsDeprecated;

    /// <summary>Re-raise governance-derived props after the section VM changes state in place.</summary>
    public void RefreshGovernance()
    {
        // The section VM changes Model in place, and these computed getters cannot notice that
        // themselves.
        OnPropertyChanged(nameof(IsRecommended));
        OnPropertyChanged(nameof(IsDeprecated));
        OnPropertyChanged(nameof(DeprecatedNote));
        OnPropertyChanged(nameof(HasDeprecatedNote));
        OnPropertyChanged(nameof(CanRecommend));
    }

    // ---- Paid bundles ----
    // The community library is free: every family loads.

    public bool IsPaid => false;
    public string PriceText => "Gratuit";

    /// <summary>Matches the tile "Plomberie" / "Électricité" pills.</summary>
    public string DisciplineLabel
    {
        get
        {
            // The category text is checked before Discipline, so a plumbing or lighting family
            // shows its trade pill even when tagged MEP.
            if (Category.IndexOf("Plumbing", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Plomberie";
            if (Category.IndexOf("Lighting", StringComparison.OrdinalIgnoreCase) >= 0
                || Category.IndexOf("Electrical", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Électricité";
            return Model.Discipline switch
            {
                Discipline.Structure    => "Structure",
                Discipline.Mep          => "MEP",
                Discipline.Architecture => "Architecture",
                Discipline.Annotation   => "Annotation",
                _                       => "Generic",
            };
        }
    }

    /// <summary>Whether a thumbnail decoded; drives the skeleton ↔ image pane.</summary>
    public bool HasPreview => Preview is not null;

    /// <summary>
    /// HasPreview is computed, so every Preview assignment has to raise its change notice here.
    /// </summary>
    partial void OnPreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasPreview));

    /// <summary>
    /// Rate this family (1..5) through <see cref="RateInvoker"/>; on success the aggregate and
    /// the user's own stars are updated in place.
    /// </summary>
    public async System.Threading.Tasks.Task RateAsync(int stars)
    {
        Log.Information("Rating click (community): {Name} → {Stars} (invoker set: {HasInvoker})",
            Name, stars, RateInvoker is not null);
        // Out-of-range stars and a missing invoker return quietly after the click is logged;
        // MyStars stays as it was.
        if (RateInvoker is null || stars < 1 || stars > 5) return;
        var result = await RateInvoker(Model.Id, stars);
        Log.Information("Rating result (community): {Name} → {HasResult}", Name, result is not null);
        // A null result means failure or cancel; the aggregate and MyStars are left untouched so
        // the tile keeps the last confirmed state.
        if (result is null) return;
        // The server's aggregate replaces local values rather than being recalculated from the
        // user's stars.
        Model.RatingAverage = result.Value.Average;
        Model.RatingCount = result.Value.Count;
        MyStars = stars;
        OnPropertyChanged(nameof(CurrentUserStars));
        RefreshRating();
    }
}
