using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The thumbnail rail + full preview + lightbox. ONE instance owned by the detail
/// panel; rebuilt when the panel moves to another family (or manufacturer),
/// because a gallery of one family's images must never survive into another.
/// </summary>
public sealed partial class ImageGalleryViewModel : ObservableObject
{
    /// <summary>
    /// Decode width for gallery and lightbox images. Shared with the family-card
    /// warm-up so the lightbox finds the image already cached under the same key.
    /// </summary>
    internal const int GalleryDecodeWidth = 1400;

    private readonly CloudImageLoader _images;
    private string _familyId = string.Empty;

    /// <summary>The thumbnail rail. Empty until a family that has descriptive views.</summary>
    public ObservableCollection<GalleryImageViewModel> Images { get; } = new();

    [ObservableProperty] private int _index;
    [ObservableProperty] private bool _isViewerOpen;

    public ImageGalleryViewModel(CloudImageLoader images)
    {
        _images = images ?? throw new System.ArgumentNullException(nameof(images));
    }

    /// <summary>The image under the current index (preview binds to this).</summary>
    public GalleryImageViewModel? Current => Index >= 0 && Index < Images.Count ? Images[Index] : null;

    /// <summary>True when the rail can render at all.</summary>
    public bool HasImages => Images.Count > 0;

    /// <summary>True when there is more than one image (arrows / counter are useful).</summary>
    public bool HasMany => Images.Count > 1;

    /// <summary>The "2 / 5" counter — only meaningful with several images.</summary>
    public string CounterText => HasImages
        ? (Index + 1).ToString(CultureInfo.InvariantCulture) + " / " + Images.Count.ToString(CultureInfo.InvariantCulture)
        : string.Empty;

    // ── Building ────────────────────────────────────────────────────────────
    // Two patterns, chosen by identity:
    //
    //   * DIFFERENT family → ShowPlaceholder / Load REBUILD the rail
    //     (Images.Clear + re-seed). A new family's gallery shares nothing with the
    //     previous one.
    //
    //   * SAME family, FRESH detail → Reconcile KEEPS the rail and upgrades it in
    //     place: entries whose images are already loaded keep them, captions are
    //     refreshed and only unfinished images are requested again.

    /// <summary>
    /// A placeholder straight away — the family's known gallery, or the preview /
    /// thumbnail when the family has none — so the preview never shows an empty rail.
    /// </summary>
    public void ShowPlaceholder(CloudFamilyItemViewModel? item, System.Func<bool>? superseded = null)
    {
        Images.Clear();
        IsViewerOpen = false;
        // Set before any image is requested so the identity check in Load compares against the
        // family now on screen; a null item leaves it empty, which no later family id can keep.
        _familyId = item?.Id ?? string.Empty;
        if (item is not null)
        {
            var gallery = item.Model.Gallery;
            if (gallery is { Count: > 0 })
            {
                Build(gallery, item, superseded);
            }
            else
            {
                // A family without a gallery still gets one fallback entry with a null id, so
                // Current is never null for a known family and the preview starts from the card's
                // already-decoded image.
                var placeholder = new GalleryImageViewModel(string.Empty, true, null)
                {
                    Image = item.Preview,
                };
                Images.Add(placeholder);
                // The key "f:" plus family id is shared with fallback entries built by KeyFor, so
                // a family's thumbnail download is made once whichever path asks for it.
                RequestImage(placeholder, "f:" + item.Id, item.ThumbnailUrl, superseded);
            }
        }
        // Reset after seeding so the rail always opens on the first entry; RaiseCurrent then marks
        // it and refreshes the counter, since Index may already have been zero and raised no
        // change.
        Index = 0;
        RaiseCurrent();
    }

    /// <summary>
    /// The family's full picture list from its detail. Same family → reconcile in
    /// place (the rail and any open lightbox survive); another family → rebuild.
    /// </summary>
    public void Load(IReadOnlyList<GalleryImage>? gallery, CloudFamilyItemViewModel? item, System.Func<bool>? superseded)
    {
        // Null entries are dropped here so the token list, the rail built from it and the later
        // index pairing in Reconcile all count the same images.
        var list = new List<GalleryImage>();
        if (gallery is not null)
        {
            foreach (var g in gallery)
            {
                if (g is not null)
                {
                    list.Add(g);
                }
            }
        }
        // A pictureless detail never wipes the same family's rail; for any other
        // family the placeholder is shown instead.
        if (list.Count == 0)
        {
            // The single "~" token stands for the lone fallback entry of a pictureless family, so
            // only a rail with that shape is kept instead of being replaced by another
            // placeholder.
            if (GallerySequence.CanKeep(_familyId, ShownTokens(), item?.Id, ["~"]))
            {
                Reconcile(null, item, superseded);
                return;
            }
            ShowPlaceholder(item, superseded);
            return;
        }
        var tokens = new List<string>(list.Count);
        foreach (var g in list)
        {
            tokens.Add(GallerySequence.Token(g.Id, g.Fallback));
        }
        if (GallerySequence.CanKeep(_familyId, ShownTokens(), item?.Id, tokens))
        {
            Reconcile(list, item, superseded);
            return;
        }
        // Rebuild order matters: clear, close the lightbox and switch the family id before Build,
        // so no entry or open viewer of the previous family outlives the switch.
        Images.Clear();
        IsViewerOpen = false;
        _familyId = item?.Id ?? string.Empty;
        Build(list, item, superseded);
        Index = 0;
        RaiseCurrent();
    }

    /// <summary>
    /// Early warm-up: queues the family's first gallery image so it is usually
    /// already cached by the time its detail finishes loading.
    ///
    /// Key and decode width match the cold path:
    ///   - `g:{id}`, decoded at <see cref="GalleryDecodeWidth"/>, so the warm-up and
    ///     the gallery share one download and one cache entry;
    ///   - no thumbnail warm-up.
    /// </summary>
    public void PreloadFirst(CloudFamilyItem? model)
    {
        var first = model?.Gallery is { Count: > 0 } list ? list[0] : null;
        if (first is null || string.IsNullOrEmpty(first.Id) || string.IsNullOrEmpty(first.Url))
        {
            return;
        }
        // The callback discards the bitmap; the point is only to fill the loader's cache under the
        // same key and width that Build will later ask for.
        _images.Load("g:" + first.Id, first.Url, GalleryDecodeWidth, _ => { }, null);
    }

    // ── Construction ────────────────────────────────────────────────────────

    /// <summary>The Id/Fallback of every (retained) entry, in rail order.</summary>
    private List<string> ShownTokens()
    {
        var tokens = new List<string>(Images.Count);
        foreach (var vm in Images)
        {
            tokens.Add(GallerySequence.Token(vm.Id, vm.IsFallback));
        }
        return tokens;
    }

    /// <summary>The cache / single-flight key an image's bytes are loaded under.</summary>
    private static string KeyFor(GalleryImage img, CloudFamilyItemViewModel? item)
    {
        // Real images are keyed per image id; fallback drawings, or images with no id, share the
        // family's "f:" key, so two such entries of one family load the same bytes once.
        return !img.Fallback && !string.IsNullOrEmpty(img.Id)
            ? "g:" + img.Id
            : "f:" + (item?.Id ?? string.Empty);
    }

    private void RequestImage(GalleryImageViewModel vm, string key, string? url, System.Func<bool>? superseded)
    {
        // FullLoaded is set only when the loader delivers, which is what Reconcile checks to skip
        // entries that need no reload.
        _images.Load(key, url, GalleryDecodeWidth,
            bmp => { vm.Image = bmp; vm.FullLoaded = true; }, superseded);
    }

    private void Build(IReadOnlyList<GalleryImage> gallery, CloudFamilyItemViewModel? item, System.Func<bool>? superseded)
    {
        foreach (var img in gallery)
        {
            if (img is null)
            {
                continue;
            }
            var vm = new GalleryImageViewModel(img.Label, img.Fallback, img.Id);
            Images.Add(vm);
            // The fallback drawing shares the already-loaded preview until the
            // full image replaces it.
            if (img.Fallback && item?.Preview is not null)
            {
                vm.Image = item.Preview;
            }
            RequestImage(vm, KeyFor(img, item), img.Url, superseded);
        }
    }

    // ── Same family, fresh detail: patch in place ───────────────────────────

    /// <summary>
    /// Keeps the rail's entries, refreshes their captions and requests every image
    /// that is not fully loaded yet.
    /// </summary>
    private void Reconcile(IReadOnlyList<GalleryImage>? gallery, CloudFamilyItemViewModel? item, System.Func<bool>? superseded)
    {
        // Index paired with the model's gallery. An entry without a model image
        // falls back to the family thumbnail.
        for (var i = 0; i < Images.Count; i++)
        {
            var vm = Images[i];
            // Pairing is by position only: with a shorter or null gallery, extra rail entries are
            // treated as fallbacks and load the family thumbnail.
            var img = gallery is not null && i < gallery.Count ? gallery[i] : null;
            if (img is not null && !string.Equals(vm.Label, img.Label ?? string.Empty, System.StringComparison.Ordinal))
            {
                vm.Label = img.Label; // a label edit reaches an open thumbnail caption
            }
            // Bytes already in hand are never reloaded per refresh.
            if (!vm.FullLoaded)
            {
                if (img is not null)
                {
                    RequestImage(vm, KeyFor(img, item), img.Url, superseded);
                }
                else if (item is not null)
                {
                    RequestImage(vm, "f:" + item.Id, item.ThumbnailUrl, superseded);
                }
            }
        }
    }

    // ── Lifecycle ───────────────────────────────────────────────────────────

    /// <summary>Removes the rail entirely (search emptied / nothing to show).</summary>
    public void Clear()
    {
        Images.Clear();
        IsViewerOpen = false;
        _familyId = string.Empty;
        Index = 0;
        RaiseCurrent();
    }

    /// <summary>
    /// Keeps each thumbnail's IsCurrent flag and the derived Current, HasImages, HasMany and
    /// counter bindings in step with every index change, including Next, Previous and Select.
    /// </summary>
    partial void OnIndexChanged(int value)
    {
        RaiseCurrent();
    }

    private void RaiseCurrent()
    {
        for (var i = 0; i < Images.Count; i++)
        {
            Images[i].IsCurrent = i == Index;
        }
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(HasMany));
        OnPropertyChanged(nameof(CounterText));
    }

    [RelayCommand]
    private void Next()
    {
        if (Images.Count == 0)
        {
            return;
        }
        // Wraps round: with 5 images, index 4 goes to 0.
        Index = (Index + 1) % Images.Count;
    }

    [RelayCommand]
    private void Previous()
    {
        if (Images.Count == 0)
        {
            return;
        }
        // Adding Count before the modulo keeps the result non-negative: with 5 images, index 0
        // goes to (0 - 1 + 5) % 5 = 4.
        Index = (Index - 1 + Images.Count) % Images.Count;
    }

    [RelayCommand]
    private void Select(GalleryImageViewModel image)
    {
        // A thumbnail from an earlier rail is not found here and leaves the index unchanged.
        var i = Images.IndexOf(image);
        if (i >= 0)
        {
            Index = i;
        }
    }

    [RelayCommand]
    private void OpenViewer()
    {
        // The lightbox never opens over an empty rail, so the viewer can always assume Current is
        // set.
        if (HasImages)
        {
            IsViewerOpen = true;
        }
    }

    [RelayCommand]
    private void CloseViewer()
    {
        IsViewerOpen = false;
    }

    /// <summary>Repaints localized caption text (panel loc refresh).</summary>
    public void RaiseLocalized()
    {
        foreach (var vm in Images)
        {
            vm.RaiseLocalized();
        }
    }
}
