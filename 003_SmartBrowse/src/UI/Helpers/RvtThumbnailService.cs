using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Windows Shell thumbnail pipeline for .rvt files: the Shell's registered
/// IThumbnailProvider for the extension — the same handler the OS file dialog
/// uses — supplies the family's own baked preview.
/// Cached + async so cards never block on disk I/O. Logs via Serilog Debug.
/// </summary>
internal static class RvtThumbnailService
{
    private const int RequestPx = 256;
    /// <summary>
    /// HRESULT E_PENDING, which the handler returns while a preview is still being built.
    /// </summary>
    private const int EPending = unchecked((int)0x8000000A);

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetImage([In, MarshalAs(UnmanagedType.Struct)] SIZE size, [In] SIIGBF flags, out IntPtr phbm);
    }

    [Flags]
    private enum SIIGBF { ResizeToFit = 0x00, BiggerSizeOk = 0x01, MemoryOnly = 0x02, IconOnly = 0x04, ThumbnailOnly = 0x08, InCacheOnly = 0x10 }

    private struct SIZE { public int cx; public int cy; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    private static readonly object _gate = new object();
    /// <summary>
    /// Keys compare case-insensitively, matching Windows paths that differ only in case.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths with an extraction in flight, so concurrent requests for one file start only one
    /// thread.
    /// </summary>
    private static readonly HashSet<string> _loading = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a cached Shell thumbnail immediately (or null while it is being
    /// generated); the first call per file kicks off a background STA extraction and
    /// <paramref name="onLoaded"/> runs on <paramref name="dispatcher"/> once it
    /// lands, so the caller re-reads the cache and refreshes exactly its own cards.
    /// </summary>
    public static ImageSource GetOrLoad(string path, System.Windows.Threading.Dispatcher dispatcher, Action onLoaded)
    {
        if (string.IsNullOrEmpty(path)) return null;
        lock (_gate)
        {
            if (_cache.TryGetValue(path, out ImageSource cached)) return cached;
            // A second caller during loading gets null and relies on the first caller's onLoaded
            // refresh.
            if (!_loading.Add(path)) return null;
        }

        var t = new Thread(() =>
        {
            ImageSource result = null;
            try { result = Extract(path); }
            catch (Exception ex) { Log.Debug(ex, "RVT thumbnail extraction threw for {Path}", path); }
            // A null result is cached too, so a file without a thumbnail is not retried until
            // Invalidate.
            lock (_gate) { _cache[path] = result; _loading.Remove(path); }
            // Only the callback of the call that started the load is queued; later callers rely on
            // that refresh.
            try { dispatcher?.BeginInvoke(onLoaded); } catch { /* window closed */ }
        });
        t.IsBackground = true;
        t.Name = "RvtThumbnail";
        // The Shell COM objects need a single-threaded apartment, so a dedicated thread is used
        // instead of the thread pool.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return null;
    }

    /// <summary>Drops a cached entry so the next request extracts the thumbnail again.</summary>
    public static void Invalidate(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // An in-flight load is not cancelled; when it finishes it writes its result back into the
        // cache.
        lock (_gate) _cache.Remove(path);
    }

    private static ImageSource Extract(string path)
    {
        if (!File.Exists(path)) return null;

        Guid iid = typeof(IShellItemImageFactory).GUID;
        int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
        if (hr != 0 || factory == null)
        {
            Log.Debug("SHCreateItemFromParsingName hr=0x{Hr:X8} for {Path}", hr, path);
            return null;
        }
        try
        {
            var size = new SIZE { cx = RequestPx, cy = RequestPx };
            // Cold start: the handler builds the preview on first request and answers
            // E_PENDING until ready — bounded poll, never blocks UI (background STA).
            IntPtr hBmp = IntPtr.Zero;
            // At most 15 tries 120 ms apart, about 1.8 seconds, before giving up on a pending
            // preview.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                hr = factory.GetImage(size, SIIGBF.BiggerSizeOk | SIIGBF.ThumbnailOnly, out hBmp);
                if (hr == 0 && hBmp != IntPtr.Zero) break;
                // Any result other than success or pending ends the poll at once.
                if (hr != EPending) break;
                Thread.Sleep(120);
            }
            if (hr != 0 || hBmp == IntPtr.Zero)
            {
                Log.Debug("IShellItemImageFactory.GetImage hr=0x{Hr:X8} for {Path}", hr, path);
                return null;
            }
            try { return ConvertOpaque(hBmp); }
            finally { DeleteObject(hBmp); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    private static ImageSource ConvertOpaque(IntPtr hBitmap)
    {
        var src = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Bgr32 drops the alpha channel so transparent thumbnail pixels render opaque.
        var opaque = new FormatConvertedBitmap(src, PixelFormats.Bgr32, null, 0);
        opaque.Freeze();
        return opaque;
    }
}
