using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynthesisCockpit.Helpers;

/// <summary>GDI+ bitmaps (Revit previews) to WPF images.</summary>
public static class GdiInterop
{
    /// <summary>A frozen copy, usable from any thread.</summary>
    public static ImageSource ToBitmapSource(System.Drawing.Bitmap bitmap)
    {
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
