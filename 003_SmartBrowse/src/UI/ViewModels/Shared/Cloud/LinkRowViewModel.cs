using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One external-site link on a family's Links tab — the product page on the library site or the
/// manufacturer's own site.
/// </summary>
public sealed partial class LinkRowViewModel : ObservableObject
{
    // The translated title keeps its resource key on the row so RaiseLocalized can recompute it
    // from the current culture instead of holding a string that would never update.
    private readonly string _titleKey;
    /// <summary>
    /// Optional; without it, failures are only logged.
    /// </summary>
    private readonly Action<string>? _reportError;

    /// <summary>
    /// <paramref name="titleKey"/>: <c>Cloud_LinkProductPage</c> or <c>Cloud_LinkManufacturerSite</c> —
    /// anything else falls back to <c>Cloud_LinkProductPage</c>. <paramref name="url"/>: the link
    /// target; null becomes empty.
    /// </summary>
    public LinkRowViewModel(string titleKey, string url, Action<string>? reportError = null)
    {
        _titleKey = titleKey;
        Url = url ?? string.Empty;
        _reportError = reportError;
    }

    /// <summary>The raw link target.</summary>
    public string Url { get; }

    public string Title => TitleFor(_titleKey);

    /// <summary>
    /// Just the host part of <see cref="Url"/> for subdued display — falls back to the raw URL if it
    /// can't be parsed as one.
    /// </summary>
    public string HostText
    {
        get
        {
            var u = Url.Trim();
            // Bare hosts such as "example.com" parse as a relative URI, so a scheme is added
            // first; an explicit scheme is kept as given.
            if (u.IndexOf("://", StringComparison.Ordinal) < 0) u = "https://" + u;
            // The untrimmed original is shown when parsing fails, not the prefixed guess.
            return Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host : Url;
        }
    }

    /// <summary>Opens <see cref="Url"/> via <see cref="CloudFileOpener.OpenUrl"/>.</summary>
    [RelayCommand]
    private void Open()
    {
        try
        {
            CloudFileOpener.OpenUrl(Url);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Opening link {Url} failed", Url);
            // An empty detail is passed; the exception itself goes only to the log.
            _reportError?.Invoke(CloudText.ErrorMessage(string.Empty));
        }
    }

    /// <summary>Re-localize the title after a culture switch.</summary>
    public void RaiseLocalized() => OnPropertyChanged(nameof(Title));

    /// <summary>
    /// Unknown keys, including null, map to the product-page title rather than showing a raw key.
    /// </summary>
    private static string TitleFor(string key) => key switch
    {
        "Cloud_LinkManufacturerSite" => CloudText.L("Cloud_LinkManufacturerSite"),
        _ => CloudText.L("Cloud_LinkProductPage"),
    };
}
