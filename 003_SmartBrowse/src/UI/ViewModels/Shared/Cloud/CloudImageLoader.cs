using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.Logic.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

public sealed class CloudImageLoader
{
    // Decoded tiles are kept in an LRU bounded by entry count.
    internal const int MaxCachedImages = 300;

    // ...and by decoded bytes (192 MB) before the LRU evicts the coldest.
    internal const long MaxCachedBytes = 192L << 20;

    // Per-image download cap (8 MB).
    private const long MaxImageBytes = 8L << 20;

    private readonly Dispatcher _dispatcher;
    private readonly LruCache<string, System.Windows.Media.ImageSource> _cache =
        new(MaxCachedImages, MaxCachedBytes, DecodedBytes, StringComparer.Ordinal);
    private readonly CloudLoadWaiters<System.Windows.Media.ImageSource> _waiters = new();
    private readonly Dictionary<string, string> _inflightUrl = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _retryUrl = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate;

    // Bumped by Clear(): cache + waiters are always reset together on the
    // dispatcher, so a download that finishes after a Clear has
    // waiters.Count == 0 and the epoch check below turns it into a no-op.
    private int _epoch;

    public CloudImageLoader(Dispatcher dispatcher, int maxParallel = 4)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // At least one slot, so a zero or negative maxParallel cannot block every download
        // forever.
        _gate = new SemaphoreSlim(Math.Max(1, maxParallel));
    }

    // Decodes are distinct cache entries by decode-pixel-width: the same
    // URL decoded at different widths holds different pixel counts.
    public bool TryGet(string key, out System.Windows.Media.ImageSource image) => TryGet(key, 0, out image);

    public bool TryGet(string key, int decodePixelWidth, out System.Windows.Media.ImageSource image)
    {
        image = null;
        if (string.IsNullOrEmpty(key)) return false;
        return _cache.TryGetValue(CacheKey(key, decodePixelWidth), out image);
    }

    // Decodes (throttled) and caches by key+decode-width; assign fires on
    // the dispatcher. `superseded` lets a waiter that scrolled away drop
    // its assign without consuming a download slot.
    public void Load(string key, string url, int decodePixelWidth,
                     Action<System.Windows.Media.ImageSource> assign, Func<bool> superseded = null)
    {
        if (string.IsNullOrEmpty(key) || assign == null) return;
        string cacheKey = CacheKey(key, decodePixelWidth);
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            // Assigned synchronously on the caller's thread, unlike fresh loads which assign
            // through the dispatcher.
            assign(cached); // LRU touch
            return;
        }
        // A cache miss with no url cannot start a download and registers no waiter.
        if (string.IsNullOrEmpty(url)) return;

        // Concurrent loads of one cache key share a single download.
        if (_waiters.Join(cacheKey, assign, superseded))
        {
            // Recorded only by the first joiner; later joiners compare against it to decide
            // whether a retry url is needed.
            _inflightUrl[cacheKey] = url;
            _ = RunAsync(cacheKey, url, decodePixelWidth, _epoch);
        }
        // else: a download is already in flight under this key. Track the
        // latest url in case the in-flight one fails: RunAsync retries the
        // latest url once instead of leaving the tile blank.
        else if (_inflightUrl.TryGetValue(cacheKey, out var inflightUrl)
                 && !string.Equals(inflightUrl, url, StringComparison.Ordinal))
        {
            _retryUrl[cacheKey] = url;
        }
    }

    public void Clear()
    {
        _epoch++;
        _cache.Clear();
        _waiters.Clear();
        _inflightUrl.Clear();
        _retryUrl.Clear();
    }

    /// <summary>
    /// Non-bitmap sources weigh 0 and count only against the entry cap. Example: 256×256 at 32 bpp
    /// is 256*256*32/8 = 262,144 bytes; an unknown format is assumed 32 bpp.
    /// </summary>
    private static long DecodedBytes(System.Windows.Media.ImageSource img) => img is System.Windows.Media.Imaging.BitmapSource bs
        ? (long)bs.PixelWidth * bs.PixelHeight * (bs.Format.BitsPerPixel > 0 ? bs.Format.BitsPerPixel : 32) / 8
        : 0;

    /// <summary>
    /// Example: "abc" at width 128 becomes "abc|128"; the width-less TryGet looks up "abc|0".
    /// </summary>
    private static string CacheKey(string key, int decodePixelWidth) => key + "|" + decodePixelWidth;

    // Never touches dispatcher-owned state off the UI thread — all
    // cache/waiter access hops via InvokeAsync; the gate is a dedicated
    // SemaphoreSlim, safe to wait/release across thread-pool resumptions.
    private async Task RunAsync(string cacheKey, string url, int width, int epoch)
    {
        System.Windows.Media.ImageSource bmp = null;
        bool skip = false;

        // The slot is held across the pre-check and download only; the delivery hop below runs
        // after Release so a slow dispatcher does not starve downloads.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Skip BEFORE downloading when there is no work: the tab closed
            // (epoch bumped) or every waiter scrolled away.
            skip = await _dispatcher.InvokeAsync(() =>
            {
                // Clear() ran since this download was queued; touching the reset waiters or maps
                // would resurrect state from the closed tab.
                if (epoch != _epoch)
                    return true;

                // At least one waiter still wants the image, so the download goes ahead and the
                // url maps stay.
                if (!_waiters.DropIfAllSuperseded(cacheKey))
                    return false;

                _inflightUrl.Remove(cacheKey);
                _retryUrl.Remove(cacheKey);
                return true;
            }).Task.ConfigureAwait(false);

            if (!skip)
                bmp = await DownloadAndDecodeAsync(url, width).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Offline / DNS / hard HTTP failure: the cell renders with no
            // preview. A failure is never cached, so later encounters retry.
            Log.Debug(ex, "Cloud image load failed for {Key}", cacheKey);
        }
        finally
        {
            // Released on every path, including skip and failure, so slots never leak.
            _gate.Release();
        }

        // A skipped run already cleaned up (or Clear did); there is nothing to deliver.
        if (skip) return;

        string retry = null;
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                if (epoch != _epoch)
                    return;

                if (_retryUrl.TryGetValue(cacheKey, out var retryUrl))
                {
                    // A fresher url arrived while this download was in
                    // flight. If this one failed, retry once under the
                    // fresher url instead of leaving the tile blank.
                    _retryUrl.Remove(cacheKey);
                    // The retry fires only when this download failed; a success is delivered under
                    // the older url and the fresher url is dropped.
                    if (bmp == null)
                    {
                        // The retry becomes the in-flight url so a later Load with yet another url
                        // can queue its own retry.
                        _inflightUrl[cacheKey] = retryUrl;
                        retry = retryUrl;
                        // Waiters stay registered for the retry run, so they are not taken here.
                        return;
                    }
                }

                _inflightUrl.Remove(cacheKey);
                var taken = _waiters.TakeAll(cacheKey);
                // Nothing waits any more (all dropped or cleared); the bitmap is not cached
                // either.
                if (taken.Count == 0)
                    return;

                if (bmp != null)
                    _cache.Set(cacheKey, bmp);

                foreach (var waiter in taken)
                {
                    // A failed load leaves every waiter unassigned; the cell keeps its neutral
                    // look.
                    if (waiter.IsSuperseded() || bmp == null) continue;
                    try
                    {
                        waiter.Assign(bmp);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "Cloud image assign failed for {Key}", cacheKey);
                    }
                }
            }).Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Cloud image dispatch failed for {Key}", cacheKey);
        }

        // Launched after the gate was released and outside the dispatcher call, so the retry
        // queues for a slot like any other load.
        if (retry != null)
            _ = RunAsync(cacheKey, retry, width, epoch);
    }

    private static async Task<System.Windows.Media.ImageSource> DownloadAndDecodeAsync(string url, int width)
    {
        // Bounded read: the declared length and the body are both capped.
        byte[] bytes;
        using (var response = await Http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Refused from headers before reading any body; a missing Content-Length falls through
            // to the bounded read.
            if (BoundedImageRead.DeclaredTooLarge(response.Content.Headers.ContentLength, MaxImageBytes))
            {
                Log.Warning("Cloud image refused: declared {Length} bytes exceeds the {Cap}-byte cap",
                    response.Content.Headers.ContentLength, MaxImageBytes);
                return null;
            }
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                bytes = await BoundedImageRead.ReadAtMostAsync(stream, MaxImageBytes).ConfigureAwait(false);
        }
        // null = over cap; the cell keeps the neutral look.
        if (bytes == null)
        {
            Log.Warning("Cloud image refused: body exceeds the {Cap}-byte cap", MaxImageBytes);
            return null;
        }

        int nativeWidth = NativeWidth(bytes);
        int decodeWidth = PixelUpscale.DecodeWidth(width, nativeWidth);

        var image = new System.Windows.Media.Imaging.BitmapImage();
        using (var ms = new System.IO.MemoryStream(bytes))
        {
            image.BeginInit();
            // OnLoad decodes fully during EndInit, so the MemoryStream can be disposed right
            // after.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            if (decodeWidth > 0)
                image.DecodePixelWidth = decodeWidth;
            image.EndInit();
        }
        // Frozen so the bitmap built on a thread-pool thread can be used on the dispatcher.
        image.Freeze();
        // When the source is no wider than the requested width (or no width was asked), the image
        // is passed through the nearest-neighbour upscale collapse.
        return nativeWidth > 0 && (width <= 0 || nativeWidth <= width)
            ? NativeBitmap.CollapseNearestUpscale(image)
            : image;
    }

    // Header-only native width; 0 when unreadable.
    private static int NativeWidth(byte[] bytes)
    {
        try
        {
            using var decodeStream = new System.IO.MemoryStream(bytes);
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                decodeStream,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None);
            // DelayCreation reads only the header; only the first frame's width is used.
            return decoder.Frames.Count > 0 ? decoder.Frames[0].PixelWidth : 0;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Cloud image: native size unreadable");
            return 0;
        }
    }
    // Shared HttpClient (handlers are expensive).
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
