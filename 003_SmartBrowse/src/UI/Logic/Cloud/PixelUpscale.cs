namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Pure pixel arithmetic behind the native-size preview: finding a constant-factor block
/// upscale in a 32-bit pixel buffer, collapsing it back, and choosing a decode width that never
/// upscales.
/// </summary>
public static class PixelUpscale
{
    /// <summary>Largest block factor looked for.</summary>
    private const int MaxFactor = 8;

    /// <summary>
    /// The largest factor f (2…<see cref="MaxFactor"/>) for which every full f×f block of
    /// <paramref name="px"/> (row-major, <paramref name="w"/>×<paramref name="h"/>) is one colour;
    /// 1 when there is none.
    /// </summary>
    public static int DetectFactor(int[] px, int w, int h)
    {
        if (px is null || w <= 0 || h <= 0 || px.Length < w * h) return 1;
        for (int f = System.Math.Min(MaxFactor, System.Math.Min(w, h)); f >= 2; f--)
        {
            if (IsBlockUpscale(px, w, h, f)) return f;
        }
        return 1;
    }

    /// <summary>
    /// One pixel per full f×f block (its top-left one): a (w/f)×(h/f) buffer; a partial edge
    /// block is dropped.
    /// </summary>
    public static int[] Collapse(int[] px, int w, int h, int f)
    {
        if (f < 1) f = 1;
        int nw = w / f, nh = h / f;
        var dst = new int[nw * nh];
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
                dst[y * nw + x] = px[(y * f) * w + x * f];
        return dst;
    }

    /// <summary>
    /// Width to decode at: the requested width when it is smaller than the image, else 0 (decode
    /// at native size, never enlarged). No request (0 or less) also decodes at native size.
    /// </summary>
    public static int DecodeWidth(int width, int nativeWidth)
    {
        if (width <= 0) return 0;
        if (nativeWidth > 0 && width >= nativeWidth) return 0;
        return width;
    }

    private static bool IsBlockUpscale(int[] px, int w, int h, int f)
    {
        int nw = w / f, nh = h / f;
        for (int by = 0; by < nh; by++)
        {
            for (int bx = 0; bx < nw; bx++)
            {
                int first = px[(by * f) * w + bx * f];
                for (int y = by * f; y < by * f + f; y++)
                {
                    int row = y * w;
                    for (int x = bx * f; x < bx * f + f; x++)
                        if (px[row + x] != first) return false;
                }
            }
        }
        return true;
    }
}
