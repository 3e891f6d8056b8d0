using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// Shared loader for the Site-tab photo gallery, so the grid and the viewer share one
    /// download pipeline and one resolved-URL cache.
    /// </summary>
    /// <remarks>
    /// The grid shows the thumb; the full original is downloaded only when the viewer asks
    /// for it. Image downloads are capped at a handful in flight (<see cref="_downloadGate"/>)
    /// so a 40-photo day doesn't open 40 simultaneous connections. Tile images are decoded at
    /// <see cref="ThumbDecodeWidth"/> and cached.
    /// </remarks>
    internal sealed class SitePhotoLoader
    {
        /// <summary>
        /// Tile decode width. Height follows the aspect ratio, so a 4000×3000 photo decodes at
        /// about 192×144.
        /// </summary>
        private const int ThumbDecodeWidth = 192;
        /// <summary>
        /// Viewer decode width. Orientation is applied after this downscale, so a 90° or 270° photo
        /// ends up 1920 pixels tall, not wide.
        /// </summary>
        private const int OriginalDecodeWidth = 1920;
        private const int MaxCachedOriginals = 3;

        /// <summary>
        /// One lock guards the two dictionaries and the LRU list together, because eviction has to
        /// update the list and the image cache in one step.
        /// </summary>
        private readonly object _cacheLock = new();
        private readonly Dictionary<string, (string Url, DateTime Expiry)> _urlCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Tiles and originals share this cache, told apart by the "t|" and "o|" key prefixes. Only
        /// "o|" keys enter _originalLru, so tile entries are never evicted.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _imageCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Four concurrent downloads. Tiles and originals share the same slots, so the viewer's
        /// original can wait behind queued tiles.
        /// </summary>
        private readonly SemaphoreSlim _downloadGate = new(4);

        // Dedicated HttpClient; 60s covers original-photo downloads.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        // Insertion order doubles as LRU order — hits move to the tail, over-cap evictions
        // drop the head, so only the MaxCachedOriginals most recently used originals stay decoded.
        private readonly LinkedList<string> _originalLru = new();

        /// <summary>Drops all cached URLs and decoded images — on project switch.</summary>
        public void Reset()
        {
            lock (_cacheLock)
            {
                _urlCache.Clear();
                _imageCache.Clear();
                // Cleared with the image cache, so the LRU never names a key that is no longer
                // cached.
                _originalLru.Clear();
            }
        }

        /// <summary>Drops only the cached signed URLs — before a background list refresh.</summary>
        public void ClearUrls()
        {
            // Decoded images are kept, so tiles already shown stay in the cache.
            lock (_cacheLock) _urlCache.Clear();
        }

        /// <summary>
        /// With no thumb, DisplayKey equals OriginalKey. The prefix stops the 192-wide tile and the
        /// 1920-wide original from overwriting each other.
        /// </summary>
        private static string TileCacheKey(SitePhotoViewModel p) => "t|" + p.DisplayKey;

        /// <summary>
        /// Resolves URLs and downloads every grid tile concurrently (capped). Photos whose
        /// image is already in <see cref="_imageCache"/> get it straight from the cache.
        /// </summary>
        /// <remarks>
        /// Fail-safe: every error path leaves tiles at "pending" or flips them to
        /// unavailable — never a raw exception out of an <c>async void</c> caller.
        /// </remarks>
        public async Task LoadTilesAsync(IReadOnlyList<SitePhotoViewModel> photos, string projectId,
            Func<bool> isCurrent, CancellationToken ct)
        {
            try
            {
                var missing = new List<SitePhotoViewModel>();
                foreach (var p in photos)
                {
                    lock (_cacheLock)
                    {
                        if (_imageCache.TryGetValue(TileCacheKey(p), out var cached))
                        {
                            p.Image = cached;
                            continue;
                        }
                    }
                    missing.Add(p);
                }
                // Everything was cached, so no URL round trip is made.
                if (missing.Count == 0) return;

                // Without a project or cloud session nothing can load. Marking the tiles
                // unavailable keeps them from spinning as pending forever.
                if (string.IsNullOrEmpty(projectId) || !CloudServices.IsInitialized)
                {
                    foreach (var p in missing) p.IsUnavailable = true;
                    return;
                }

                var urls = await ResolveUrlsAsync(projectId, missing.Select(p => p.DisplayKey).ToList(), ct)
                    .ConfigureAwait(false);
                // If the selection changed while URLs resolved, no downloads start. The tiles stay
                // pending for the next load.
                if (!isCurrent() || ct.IsCancellationRequested) return;

                var tasks = missing.Select(p => DownloadTileAsync(p, urls, isCurrent, ct));
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // New tab selection — the tiles keep showing whatever they had.
            }
            catch (Exception ex)
            {
                LogService.Warning("SitePhotoLoader.LoadTilesAsync failed: {Message}", ex.Message);
                OnUi(() =>
                {
                    if (!isCurrent()) return;
                    // Only tiles still without an image flip. Those already filled from cache keep
                    // their picture.
                    foreach (var p in photos) if (p.Image is null) p.IsUnavailable = true;
                });
            }
        }

        /// <summary>Downloads one tile behind <see cref="_downloadGate"/> and flips it on the UI thread.</summary>
        private async Task DownloadTileAsync(SitePhotoViewModel p, Dictionary<string, string> urls,
            Func<bool> isCurrent, CancellationToken ct)
        {
            // A key missing from the resolved map means the batch call failed or left it out.
            if (!urls.TryGetValue(p.DisplayKey, out var url))
            {
                OnUi(() => { if (isCurrent()) p.IsUnavailable = true; });
                return;
            }

            // Cancellation while queued throws before the slot is taken. The try/finally below
            // begins only after acquisition, so Release runs exactly once per successful wait.
            try { await _downloadGate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }   // tile stays pending
            try
            {
                if (!isCurrent() || ct.IsCancellationRequested) return;
                var bytes = await DownloadBytesAsync(url, ct).ConfigureAwait(false);
                // A cancel arriving during the download leaves the bytes undecoded and uncached.
                ct.ThrowIfCancellationRequested();

                // Re-decode at thumb width; EXIF orientation is skipped for tiles.
                var img = DecodeImage(bytes, ThumbDecodeWidth, applyOrientation: false);
                // Cached before the isCurrent check, so a later reload of the same tab reuses this
                // decode even if the selection moved on.
                lock (_cacheLock) _imageCache[TileCacheKey(p)] = img;
                OnUi(() => { if (isCurrent()) p.Image = img; });
            }
            catch (OperationCanceledException) { }           // tile stays pending
            catch (Exception ex)
            {
                LogService.Warning("SitePhotoLoader: tile download failed for {Key}: {Message}",
                    p.DisplayKey, ex.Message);
                OnUi(() => { if (isCurrent()) p.IsUnavailable = true; });
            }
            finally
            {
                _downloadGate.Release();
            }
        }

        /// <summary>
        /// Returns display URLs for the given keys — cache hits (un-expired) short-circuit;
        /// the rest come from one batched call.
        /// </summary>
        private async Task<Dictionary<string, string>> ResolveUrlsAsync(string projectId, IReadOnlyList<string> keys,
            CancellationToken ct = default)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var missing = new List<string>();
            var now = DateTime.UtcNow;
            lock (_cacheLock)
            {
                // Distinct stops duplicate display keys from being requested twice in the batch.
                foreach (var k in keys.Distinct())
                {
                    if (_urlCache.TryGetValue(k, out var hit) && hit.Expiry > now)
                        result[k] = hit.Url;
                    else
                        missing.Add(k);
                }
            }
            if (missing.Count == 0) return result;

            var resp = await CloudServices.Api.GetSitePhotoUrlsAsync(projectId, missing, ct).ConfigureAwait(false);
            // A failed response adds nothing to the map. Callers then treat every missing key as
            // unavailable and cache nothing.
            if (resp.Ok && resp.Value.Item1 != null)
            {
                lock (_cacheLock)
                {
                    foreach (var kv in resp.Value.Item1)
                    {
                        result[kv.Key] = kv.Value;
                        // Cached for 50 minutes from the time of the request. A URL resolved at
                        // minute 0 is reused until minute 50, then fetched again.
                        _urlCache[kv.Key] = (kv.Value, now.AddMinutes(50));
                    }
                }
            }
            return result;
        }

        private static async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
        {
            // ResponseContentRead buffers the whole body before returning, so the 60-second client
            // timeout covers the full download.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            // A non-success status throws here, and the callers turn that into "unavailable" or
            // null.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Decodes bytes into a frozen <see cref="BitmapImage"/>, optionally downscaled via
        /// <see cref="BitmapImage.DecodePixelWidth"/> and rotated per EXIF orientation
        /// (phones often store pixels landscape and rotate via metadata — without this a portrait
        /// photo shows on its side).
        /// </summary>
        private static ImageSource DecodeImage(byte[] bytes, int decodePixelWidth, bool applyOrientation)
        {
            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                // OnLoad reads all pixels during EndInit, so the stream can be disposed when the
                // using block ends.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                // A width of 0 or less decodes at full resolution.
                if (decodePixelWidth > 0) bi.DecodePixelWidth = decodePixelWidth;
                bi.EndInit();
            }
            // Decoding runs on a pool thread because of ConfigureAwait(false). Freezing lets the
            // UI thread use the bitmap.
            bi.Freeze();

            if (!applyOrientation) return bi;

            var rotation = ExifRotation(bytes);
            if (rotation == 0) return bi;

            var transformed = new TransformedBitmap(bi, new RotateTransform(rotation));
            transformed.Freeze();
            return transformed;
        }

        /// <summary>Reads EXIF orientation from the raw bytes and maps it to clockwise degrees (0/90/180/270).</summary>
        private static int ExifRotation(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                // DelayCreation reads the metadata without decoding any pixels.
                var decoder = BitmapDecoder.Create(ms,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                if (decoder.Frames.Count == 0) return 0;
                if (decoder.Frames[0].Metadata is not BitmapMetadata meta) return 0;
                // EXIF tag 274 is Orientation.
                if (!meta.ContainsQuery("/app1/ifd/{ushort=274}")) return 0;
                var raw = meta.GetQuery("/app1/ifd/{ushort=274}");
                if (raw == null) return 0;
                var orientation = Convert.ToInt32(raw);
                // Mirrored values (2, 4, 5, 7) get only their rotation. Mirroring is not applied.
                // For example, 6 maps to 90° clockwise.
                return orientation switch
                {
                    3 or 4 => 180,
                    5 or 6 => 90,
                    7 or 8 => 270,
                    _      => 0,
                };
            }
            catch
            {
                return 0;   // no EXIF / unreadable — never let metadata break the photo
            }
        }

        private void RememberOriginal(string cacheKey, ImageSource img)
        {
            // caller holds _cacheLock
            _imageCache[cacheKey] = img;
            // Remove followed by AddLast moves an existing key to the tail. The linear Remove is
            // cheap with at most three entries.
            _originalLru.Remove(cacheKey);
            _originalLru.AddLast(cacheKey);
            // Loading a fourth original evicts the least recently used one from both the list and
            // the image cache.
            while (_originalLru.Count > MaxCachedOriginals)
            {
                var head = _originalLru.First!.Value;
                _originalLru.RemoveFirst();
                _imageCache.Remove(head);
            }
        }

        /// <summary>
        /// Loads the full original for the viewer, decoded at <see cref="OriginalDecodeWidth"/>
        /// and orientation-applied. Results are kept in an LRU capped at
        /// <see cref="MaxCachedOriginals"/> so flipping back to neighbours doesn't re-download,
        /// while a swipe through dozens of photos doesn't keep dozens of full decodes.
        /// Null on failure or cancellation.
        /// </summary>
        public async Task<ImageSource> LoadOriginalAsync(string projectId, SitePhotoViewModel photo, CancellationToken ct)
        {
            if (photo == null) return null;
            var cacheKey = "o|" + photo.OriginalKey;
            lock (_cacheLock)
            {
                if (_imageCache.TryGetValue(cacheKey, out var cached))
                {
                    // Done under the same lock as the lookup, so a concurrent eviction can't
                    // remove the key in between.
                    _originalLru.Remove(cacheKey);       // move-to-tail on hit
                    _originalLru.AddLast(cacheKey);
                    return cached;
                }
            }
            if (string.IsNullOrEmpty(projectId) || !CloudServices.IsInitialized) return null;

            try
            {
                var urls = await ResolveUrlsAsync(projectId, new[] { photo.OriginalKey }, ct).ConfigureAwait(false);
                if (!urls.TryGetValue(photo.OriginalKey, out var url)) return null;

                // A cancel here throws before the slot is taken and goes to the
                // OperationCanceledException catch, so it skips the Release in the finally below.
                await _downloadGate.WaitAsync(ct).ConfigureAwait(false);
                ImageSource img;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var bytes = await DownloadBytesAsync(url, ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    img = DecodeImage(bytes, OriginalDecodeWidth, applyOrientation: true);
                }
                finally
                {
                    _downloadGate.Release();
                }

                // A cancelled load returns null and is not cached.
                if (ct.IsCancellationRequested) return null;

                lock (_cacheLock) RememberOriginal(cacheKey, img);
                return img;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                LogService.Warning("SitePhotoLoader: original download failed for {Key}: {Message}",
                    photo.OriginalKey, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Composes a viewer from a tab's already-sorted list and hosts it as a dialog parented
        /// to the plugin's own <see cref="MainPanel"/>. Fallback parents to Revit's MainWindowHandle.
        /// </summary>
        public void OpenViewer(IReadOnlyList<SitePhotoViewModel> all, SitePhotoViewModel photo)
        {
            if (photo == null || all == null || all.Count == 0) return;
            // The project is captured once, so the viewer keeps loading from the project it was
            // opened on.
            var projectId = CloudSession.CurrentProjectId;
            var startIndex = 0;
            // Matched by reference. If the photo is not in the list, the viewer opens at index 0.
            for (var i = 0; i < all.Count; i++) if (ReferenceEquals(all[i], photo)) { startIndex = i; break; }

            var vm = new SitePhotoViewerViewModel(all, startIndex,
                (p, ct) => LoadOriginalAsync(projectId, p, ct));
            ShowViewer(vm);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowViewer(SitePhotoViewerViewModel vm)
        {
            var viewer = new SitePhotoViewerDialog(vm);
            var owner = MainPanel.Current;
            var hooked = false;
            if (owner != null)
            {
                // Setting Owner throws InvalidOperationException in some states, and then the
                // Win32 owner is tried instead.
                try { viewer.Owner = owner; hooked = true; }
                catch (InvalidOperationException) { /* fall back to native handle */ }
            }
            if (!hooked)
            {
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(viewer).Owner =
                        RevitContextService.MainWindowHandle;
                }
                catch (Exception ex) { LogService.Warning("SitePhotoViewer owner failed: {Message}", ex.Message); }
            }
            // Modal. This blocks until the viewer closes.
            viewer.ShowDialog();
        }

        /// <summary>Dispatches to the WPF thread; logs-and-swallows exceptions inside
        /// <paramref name="action"/> so one bad continuation can't break the cascade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnUi(System.Action action)
        {
            // BeginInvoke only queues the action. Callers on pool threads continue without waiting
            // for the UI update.
            RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() =>
            {
                try { action(); }
                catch (Exception ex) { LogService.Error(ex, "SitePhotoLoader UI continuation failed"); }
            }));
        }
    }
}
