using System.IO;
using System.Windows.Media.Imaging;
using Production.Services.Data.Bcfzip;

namespace Production.UI.Imaging;

/// <summary>Re-encodes an imported snapshot image (typically a JPEG body
/// stored under a <c>.png</c> name) as a real PNG at import time.</summary>
internal static class ImportImageConverter
{
    /// <summary>Image bytes → PNG bytes. Empty input or a zero-sized image
    /// yields <see cref="ImageConversion.Failed"/>; more than 40 million
    /// pixels yields <see cref="ImageConversion.TooManyPixels"/>.</summary>
    public static ImageConversion ToPng(byte[] jpeg)
    {
        // A null or empty buffer never reaches the decoder, which would throw on an empty stream.
        if (jpeg == null || jpeg.Length == 0)
            return ImageConversion.Failed;

        BitmapFrame frame;
        using (var msIn = new MemoryStream(jpeg))
        {
            // DelayCreation reads only the header, so dimensions are checked before any pixel
            // memory is spent on a huge image.
            var probe = BitmapFrame.Create(msIn,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            int w = probe.PixelWidth, h = probe.PixelHeight;
            if (w <= 0 || h <= 0) return ImageConversion.Failed;
            // The product is taken in long because two large int dimensions can overflow int; for
            // example 8000 × 6000 is 48 million and is refused.
            if ((long)w * h > 40_000_000L)
                return ImageConversion.TooManyPixels;
        }

        using (var msIn = new MemoryStream(jpeg))
        {
            // OnLoad copies the pixels before the using block disposes the stream; Freeze makes
            // the frame shareable across threads.
            frame = BitmapFrame.Create(msIn,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            frame.Freeze();
        }

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(frame));
        using var msOut = new MemoryStream();
        enc.Save(msOut);
        return ImageConversion.Converted(msOut.ToArray());
    }
}
