using System.IO;
using System.Windows.Media.Imaging;
using Production.Services.Data.Viewpoints;

namespace Production.UI.Imaging;

/// <summary>Thumbnail-sized PNG encoding for the per-row viewpoint
/// cache.</summary>
internal static class ViewpointThumbnailEncoder
{
    /// <summary>Decodes the image at the size <see cref="ThumbnailSizing.Fit"/>
    /// picks from its header and re-encodes it as PNG. Returns null for empty
    /// input or when no size fits.</summary>
    public static byte[] Encode(byte[] image)
    {
        if (image == null || image.Length == 0) return null;

        ThumbnailSize size;
        using (var msProbe = new MemoryStream(image))
        {
            // Header-only probe: the thumbnail size is chosen from the full dimensions without
            // decoding the pixels.
            var probe = BitmapFrame.Create(msProbe,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            size = ThumbnailSizing.Fit(probe.PixelWidth, probe.PixelHeight);
        }
        if (size == null) return null;

        BitmapSource bitmap;
        using (var msIn = new MemoryStream(image))
        {
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad is required because the stream is disposed at the end of this block; a lazy
            // cache would read a closed stream.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.StreamSource = msIn;
            // Decoding straight at the target size keeps memory at thumbnail scale instead of full
            // size.
            decoded.DecodePixelWidth = size.Width;
            decoded.DecodePixelHeight = size.Height;
            decoded.EndInit();
            decoded.Freeze();
            bitmap = decoded;
        }

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bitmap));
        using var msOut = new MemoryStream();
        enc.Save(msOut);
        return msOut.ToArray();
    }
}
