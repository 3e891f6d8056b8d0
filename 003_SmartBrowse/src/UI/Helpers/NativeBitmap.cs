using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Recovers a family preview's NATIVE pixels from a block-upscaled image, so the
/// preview's Actual size behaves as true 1:1. When the image is detected to be a
/// constant-factor block upscale, returns the NxN-collapsed native bitmap.
/// Pure pixel read — no Revit API calls. Never throws: any failure returns the input image.
/// </summary>
public static class NativeBitmap
{
    /// <summary>
    /// If <paramref name="source"/> is a constant-factor block upscale, returns the exact
    /// native bitmap collapsed by it; otherwise the source untouched. Never throws — any
    /// failure logs at debug and yields the source.
    /// </summary>
    public static BitmapSource CollapseNearestUpscale(BitmapSource source)
    {
        if (source == null) return null;
        try
        {
            // Only non-32-bit images are converted; a 32-bit source is read as-is and its format
            // is reused for the output.
            BitmapSource src = source.Format.BitsPerPixel == 32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            int W = src.PixelWidth, H = src.PixelHeight;
            if (W <= 0 || H <= 0) return source;
            // W * H ints at 4 bytes each match the W * 4 stride of a 32-bit row.
            var px = new int[W * H];
            src.CopyPixels(px, W * 4, 0);

            int f = PixelUpscale.DetectFactor(px, W, H);
            // A factor of 1 or less means no block upscale was detected, so the original object is
            // returned.
            if (f <= 1) return source;

            // Integer division drops any partial edge block; 300x200 at factor 4 gives 75x50.
            int nw = W / f, nh = H / f;
            var dst = PixelUpscale.Collapse(px, W, H, f);
            var nat = BitmapSource.Create(nw, nh, 96, 96, src.Format, null, dst, nw * 4);
            // Frozen so the bitmap can cross threads and be shared by bindings.
            nat.Freeze();
            return nat;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "NativeBitmap: collapse skipped");
            return source;
        }
    }
}
