using System;
using System.Globalization;
using SmartBrowse.Models.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One row of the "All versions" drawer in the detail panel — version + date +
/// size + an inline changelog, with its own Download action.
/// </summary>
public sealed class VersionRowViewModel : ObservableObject
{
    private readonly FamilyVersionInfo _m;

    public VersionRowViewModel(FamilyVersionInfo m)
    {
        // A null model becomes an empty one, so the row still renders; CanDownload is then false
        // if that model has no id.
        _m = m ?? new FamilyVersionInfo();
    }

    /// <summary>Version row ID (needed for the download endpoint).</summary>
    public string Id => _m.Id;

    /// <summary>
    /// The version string is preferred; only when it is empty does the numeric version number show,
    /// e.g. "v3".
    /// </summary>
    public string Label => "v" + (string.IsNullOrEmpty(_m.Version) ? _m.VersionNumber.ToString(CultureInfo.InvariantCulture) : _m.Version);

    public string DateText => CloudText.ShortDate(_m.CreatedAt);

    /// <summary>True when the version carries release notes.</summary>
    public bool HasChangelog => !string.IsNullOrWhiteSpace(_m.Changelog);

    /// <summary>Release notes, or the localized fallback.</summary>
    public string ChangelogText => HasChangelog ? _m.Changelog! : CloudText.L("Cloud_NoChangelog");

    public bool IsCurrent => _m.Current;

    public string SizeText => CloudText.FileSize(_m.SizeBytes);

    public bool CanDownload => !string.IsNullOrEmpty(_m.Id);

    /// <summary>
    /// Only the date and changelog fallback depend on culture; the label and size are not raised
    /// here.
    /// </summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(DateText));
        OnPropertyChanged(nameof(ChangelogText));
    }
}
