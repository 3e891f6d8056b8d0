using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace SmartBrowse.EventHandlers;

/// <summary>
/// Type thumbnails for the lists: Revit's preview image of a family type as a frozen bitmap.
/// Null when the type has no preview or the image cannot be built.
/// </summary>
internal static class RevitPreview
{
    private const int Size = 96;

    public static BitmapSource? TryGet(FamilySymbol? symbol)
    {
        if (symbol is null) return null;
        try { return Build(symbol); }
        catch { return null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BitmapSource? Build(FamilySymbol symbol)
    {
        using var bmp = symbol.GetPreviewImage(new System.Drawing.Size(Size, Size));
        if (bmp is null) return null;
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }
}
