using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SynthesisCockpit.Services.Avatars
{
    /// <summary>
    /// Loads an avatar photo off the UI thread and returns a FROZEN <see cref="ImageSource"/> safe to
    /// hand to whoever will display it — the panel's only thread hop, kept out of its view-model.
    /// Completed photos are memoised in a bounded, thread-safe <see cref="LruCache{TKey,TValue}"/>,
    /// and concurrent lookups of the same URL share ONE download.
    /// </summary>
    public static class AvatarPhotoLoader
    {
        /// <summary>Bound of the photo cache; each entry is one decoded small-size bitmap.</summary>
        private const int CacheCapacity = 128;

        /// <summary>Decode width of the panel avatar — decoding at this size keeps every cached
        /// bitmap small.</summary>
        private const int DecodePixelWidth = 64;

        /// <summary>
        /// One shared client for the process; the 8-second timeout bounds each photo so a slow host
        /// only delays its own avatar.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly LruCache<string, ImageSource> Cache = new LruCache<string, ImageSource>(CacheCapacity, StringComparer.Ordinal);
        private static readonly InFlightCoalescer<string, ImageSource> InFlight = new InFlightCoalescer<string, ImageSource>(StringComparer.Ordinal);

        /// <summary>
        /// Fetches, decodes and (on success) hands <paramref name="url"/>'s photo to
        /// <paramref name="setImage"/> on the UI dispatcher. A cached photo skips the network entirely.
        /// Any failure — network, non-2xx, undecodable bytes — leaves the caller's ring fallback
        /// untouched. Returns synchronously; the work runs on a thread-pool thread.
        /// </summary>
        public static void Load(string url, Dispatcher ui, Func<bool> stillValid, Action<ImageSource> setImage)
        {
            if (string.IsNullOrWhiteSpace(url) || setImage == null) return;

            // A cache hit still goes through the dispatcher so setImage always runs on the UI
            // thread, as for a download.
            if (Cache.TryGet(url, out var cached))
            {
                Marshal(ui, () => { if (stillValid == null || stillValid()) setImage(cached); });
                return;
            }
            // Concurrent loads of one URL share a single download; each caller's continuation
            // still applies its own stillValid check.
            InFlight.GetOrStart(url, () => Task.Run(() => DownloadAndDecodeAsync(url)))
                .ContinueWith(t =>
                {
                    // Faulted or cancelled downloads, and null decodes, leave the fallback in
                    // place and never call setImage.
                    var image = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    if (image == null) return;
                    // stillValid is rechecked on the UI thread at delivery time, so a row reused
                    // for another user is not given a stale photo.
                    Marshal(ui, () => { if (stillValid == null || stillValid()) setImage(image); });
                }, TaskScheduler.Default);
        }

        /// <summary>Downloads <paramref name="url"/> and returns its photo as a frozen, decoded
        /// <see cref="ImageSource"/>, memoised on success. Every failure (network, HTTP status, undecodable
        /// bytes) yields null — the caller keeps the ring fallback.</summary>
        private static async Task<ImageSource> DownloadAndDecodeAsync(string url)
        {
            try
            {
                var image = Decode(await Http.GetByteArrayAsync(url).ConfigureAwait(false));
                // Only successful decodes are cached; failures are retried on the next Load
                // because the coalescer evicts settled tasks.
                if (image != null) Cache.Set(url, image);
                return image;
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Avatar photo download failed: {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Decodes avatar bytes (PNG/JPEG…) into a frozen, small-size bitmap. Null on any unsupported or
        /// corrupt input — the caller keeps the ring fallback, so a bad photo is never a layout change.
        /// The bytes are fully read at EndInit (OnLoad), so the stream may be closed right after.
        /// </summary>
        private static ImageSource Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var bitmap = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad; // bytes consumed now; the stream can go
                    bitmap.StreamSource = ms;
                    // Setting only the width keeps the aspect ratio; the cached bitmap is about 64
                    // pixels wide whatever the source size.
                    bitmap.DecodePixelWidth = DecodePixelWidth;
                    bitmap.EndInit();
                    // An unfrozen BitmapImage is bound to the thread that made it, here a pool
                    // thread, and could not be shown on the UI thread.
                    bitmap.Freeze(); // cross-thread handoff
                }
                return bitmap;
            }
            catch (Exception e) when (e is NotSupportedException || e is ArgumentException
                                   || e is FileFormatException || e is IOException)
            {
                Serilog.Log.Debug(e, "Avatar photo could not be decoded");
                return null;
            }
        }

        /// <summary>Runs on the UI thread, or synchronously when no dispatcher was provided (tests).</summary>
        private static void Marshal(Dispatcher ui, Action action)
        {
            if (ui == null) { action(); return; }
            // BeginInvoke queues the action, so setImage never runs inline, even when called from
            // the UI thread.
            ui.BeginInvoke(action);
        }
    }
}
