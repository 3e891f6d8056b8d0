/*
 * Keeps a card list of the signed-in user's own non-deleted org families, most-downloaded first.
 * The list is rebuilt from the constructor, on library load and on localization changes. Each
 * rebuild starts thumbnail loading without awaiting it. Thumbnails are downloaded through one
 * shared HttpClient, decoded at 96 px wide, frozen and cached by family id, so later rebuilds
 * reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.DalrebexBrowse;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>
/// "My Families" surface inside the Organisation Browse Manage tab: the signed-in user's own
/// org families, rebuilt whenever the organisation library loads.
/// </summary>
public sealed class OrgManageSectionViewModel : LocalizedSectionViewModel
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Keyed by family id and never cleared by Rebuild, so a thumbnail is fetched at most once per
    /// id unless the fetch fails.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _thumbCache = new();

    public OrgManageSectionViewModel(OrganisationScopeViewModel scope)
    {
        Scope = scope;
        if (Scope != null) Scope.LibraryLoaded += Rebuild;
        RebuildLocalizedContent();
    }

    public OrganisationScopeViewModel Scope { get; }

    /// <summary>My org families as grid cards.</summary>
    public ObservableCollection<CloudFamilyCardViewModel> MyFamilies { get; } = new();

    public bool HasMyFamilies => MyFamilies.Count > 0;
    public string MyFamiliesCountText => string.Format(LocalizationService.GetString("Manage_Org_MyFamiliesCount"), MyFamilies.Count);

    protected override void RebuildLocalizedContent() => Rebuild();

    private void Rebuild()
    {
        MyFamilies.Clear();
        // Most-downloaded first so the popular ones surface at the top.
        var mine = (Scope?.AllFamilies ?? new List<CloudFamily>())
            .Where(f => f != null && f.IsMine && !f.DeletedAt.HasValue)
            .OrderByDescending(f => f.DownloadsCount);
        foreach (var f in mine)
            MyFamilies.Add(new CloudFamilyCardViewModel(f, null));
        OnPropertyChanged(nameof(HasMyFamilies));
        OnPropertyChanged(nameof(MyFamiliesCountText));
        // Discarded task: errors are caught per card inside the loop. A later Rebuild starts a new
        // pass over its own snapshot.
        _ = LoadThumbnailsAsync();
    }

    /// <summary>Lazy, cached, fire-and-forget thumbnails for the My-Families cards.</summary>
    private async Task LoadThumbnailsAsync()
    {
        foreach (var card in MyFamilies.ToList())  // snapshot: Rebuild may clear mid-walk
        {
            string id = card.Model?.Id;
            // A cache hit skips the network entirely.
            if (!string.IsNullOrEmpty(id) && _thumbCache.TryGetValue(id, out var cached))
            {
                card.Preview = cached;
                continue;
            }
            string url = card.Model?.ThumbnailUrl;
            // A card without a URL is left with whatever preview it already has.
            if (string.IsNullOrEmpty(url)) continue;
            try
            {
                // Resuming on the captured context keeps the card and cache updates on the thread
                // that started the loop.
                byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(true);
                var image = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                    // disposed right after. Freezing makes the image usable from other threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    // Only the width is set, so WPF scales the height to keep the aspect ratio.
                    image.DecodePixelWidth = 96;
                    image.EndInit();
                    image.Freeze();
                }
                card.Preview = image;
                if (!string.IsNullOrEmpty(id)) _thumbCache[id] = image;
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and skipped without caching, so the next rebuild tries
                // that card again.
                Log.Debug(ex, "Org Manage: thumbnail load failed for {Id}", card.Model?.Id);
            }
        }
    }
}
