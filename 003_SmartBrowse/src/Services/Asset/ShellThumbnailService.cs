/*
 * Produces file thumbnails through the Windows shell's image factory and caches them by size and
 * path. GetThumbnailAsync answers from the cache or runs Extract on a thread-pool task; Extract
 * asks shell32 for a bitmap handle, converts it into a frozen WPF image, passes it through
 * NativeBitmap.CollapseNearestUpscale, then frees the native handle and COM object. Failures are
 * logged at debug level and yield null.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using SmartBrowse.UI.Helpers;

namespace SmartBrowse.Services.Asset;

public sealed class ShellThumbnailService : IShellThumbnailService
{
    /// <summary>
    /// Case-insensitive keys let differently cased paths share one entry; nothing in this class
    /// ever removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageSource> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public Task<ImageSource?> GetThumbnailAsync(string filePath, int size = 96)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return Task.FromResult<ImageSource?>(null);
        }

        // Putting size in the key keeps one file at 96 and at 256 pixels as separate entries, e.g.
        // "96|" followed by the path.
        string key = size + "|" + filePath;
        if (_cache.TryGetValue(key, out ImageSource? cached))
        {
            return Task.FromResult(cached);
        }

        return Task.Run<ImageSource?>(() =>
        {
            ImageSource? image = Extract(filePath, size);
            // Null results are stored too, so a file without a thumbnail is not retried; two first
            // calls for the same key can both extract, and the later write wins.
            _cache[key] = image!;
            return image;
        });
    }

    private static ImageSource? Extract(string path, int size)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            Guid iid = typeof(IShellItemImageFactory).GUID;
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory? factory);
            if (factory == null)
            {
                return null;
            }

            try
            {
                var sz = new SIZE { cx = size, cy = size };
                // ResizeToFit is zero and adds nothing; ThumbnailOnly makes the shell fail instead
                // of returning an icon for files without a real thumbnail.
                const SIIGBF flags = SIIGBF.ResizeToFit | SIIGBF.BiggerSizeOk | SIIGBF.ThumbnailOnly;
                int hr = factory.GetImage(sz, flags, out IntPtr hBitmap);
                if (hr != 0 || hBitmap == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    BitmapSource src = Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets an image built on a worker thread be used from the UI thread.
                    src.Freeze();
                    return NativeBitmap.CollapseNearestUpscale(src);
                }
                finally
                {
                    // The copy above leaves the GDI bitmap owned here, so it is deleted whether or
                    // not conversion succeeds.
                    DeleteObject(hBitmap);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(factory);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a bad path that makes the shell call throw, becomes null here
            // instead of reaching the caller.
            Log.Debug(ex, "ShellThumbnail: extract failed for {Path}", path);
            return null;
        }
    }

    [Flags]
    private enum SIIGBF
    {
        ResizeToFit = 0x00,
        BiggerSizeOk = 0x01,
        MemoryOnly = 0x02,
        IconOnly = 0x04,
        ThumbnailOnly = 0x08,
        InCacheOnly = 0x10,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, SIIGBF flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        IntPtr pbc,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
