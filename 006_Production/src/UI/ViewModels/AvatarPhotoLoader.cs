using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Production.Services.Data;
using Serilog;

namespace Production.UI.ViewModels;

/// <summary>
/// Downloads and decodes member photos for the avatar view models, with a bounded LRU cache in
/// front of the network and concurrent requests for one URL sharing a single download.
/// </summary>
public static class AvatarPhotoLoader
{
    private const int CacheCapacity = 128;

    /// <summary>
    /// A plain, unauthenticated client for the photo URLs.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();

    /// <summary>
    /// Shared across callers. Capacity is a count of distinct photo URLs; an evicted photo is
    /// re-downloaded, never refused.
    /// </summary>
    private static readonly LruCache<string, ImageSource> Cache = new(CacheCapacity, StringComparer.Ordinal);
    private static readonly InFlightCoalescer<string, ImageSource> InFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Photos are decoded 64px wide, which is enough for the avatar discs.
    /// </summary>
    private const int DecodePixelWidth = 64;

    /// <summary>
    /// Loads the photo at <paramref name="url"/> and hands it to <paramref name="setImage"/> on
    /// <paramref name="ui"/>, provided <paramref name="stillValid"/> still holds. A cached photo is
    /// delivered without a download.
    /// </summary>
    public static void Load(
        string? url, System.Windows.Threading.Dispatcher? ui, Func<bool> stillValid,
        Action<ImageSource> setImage)
    {
        // A null or blank URL, or no setter, does nothing, and the disc keeps its initials.
        if (string.IsNullOrWhiteSpace(url) || setImage is null) return;

        if (Cache.TryGet(url, out var cached))
        {
            // Delivery is checked again on the UI thread, because the owning view model may have
            // moved to another member by then; a null check means always deliver.
            Marshal(ui, () => { if (stillValid is null || stillValid()) setImage(cached); });
            return;
        }

        // A cache miss starts (or joins) the network download, off the caller's thread.
        InFlight.GetOrStart(url, () =>
                Task.Run(() => DownloadAndDecodeAsync(url)))
            .ContinueWith(t =>
            {
                // Failed or photo-less downloads deliver nothing, so the initials stay.
                if (t.Status != TaskStatus.RanToCompletion || t.Result is null) return;
                Marshal(ui, () => { if (stillValid is null || stillValid()) setImage(t.Result); });
            }, TaskScheduler.Default);
    }

    private static async Task<ImageSource?> DownloadAndDecodeAsync(string url)
    {
        try
        {
            byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            var image = Decode(bytes);
            // Only successfully decoded images are cached, so a failed URL is tried again on the
            // next request.
            if (image != null) Cache.Set(url, image);
            return image;
        }
        catch (Exception ex)
        {
            // Expected for any member without a photo — the disc keeps its initials, which is
            // the designed fallback rather than an error worth surfacing.
            Log.Debug(ex, "Avatar photo download failed: {Url}", url);
            return null;
        }
    }

    private static ImageSource? Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            var image = new BitmapImage();
            using var stream = new System.IO.MemoryStream(bytes);
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // decode now so the stream can close
            image.StreamSource = stream;
            // Decoding at 64px wide keeps the cached images small; the height follows the aspect
            // ratio.
            image.DecodePixelWidth = DecodePixelWidth;
            image.EndInit();
            image.Freeze(); // a frozen image is safely usable from any thread
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or System.IO.FileFormatException or System.IO.IOException)
        {
            // A corrupt image is logged and skipped.
            Log.Debug(ex, "Avatar photo could not be decoded");
            return null;
        }
    }

    private static void Marshal(System.Windows.Threading.Dispatcher? ui, Action action)
    {
        // With no dispatcher the action runs on the calling thread, which may be a thread-pool
        // thread.
        if (ui is null) { action(); return; }
        ui.BeginInvoke(action);
    }
}
