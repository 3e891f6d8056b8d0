namespace Production.Services.Data.Bcfzip;

/// Just the 8-byte signature and the IHDR width/height of a PNG image.
public static class PngHeader
{
    /// <summary>
    /// 8 signature bytes, then the IHDR length (4), type (4), width (4) and height (4).
    /// </summary>
    public const int HeaderBytes = 24;

    public static bool TryReadSize(byte[] bytes, out long width, out long height)
    {
        width = 0;
        height = 0;
        if (bytes == null || bytes.Length < HeaderBytes) return false;
        if (ImageSniff.KindOf(bytes) != BcfImageKind.Png) return false;
        // A first chunk whose type is not IHDR, or whose length is not 13, or with a zero or
        // out-of-range side, is not read.
        if (bytes[8] != 0 || bytes[9] != 0 || bytes[10] != 0 || bytes[11] != 13) return false;
        if (bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R') return false;
        var w = BigEndian(bytes, 16);
        var h = BigEndian(bytes, 20);
        // Each side is held to int.MaxValue, so callers may narrow to int.
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) return false;
        width = w;
        height = h;
        return true;
    }

    public static long? PixelsOf(byte[] bytes)
    {
        // Both sides are at most int.MaxValue, so the product is at most about 4.6e18 and fits in
        // a long.
        return TryReadSize(bytes, out var w, out var h) ? w * h : null;
    }

    /// <summary>
    /// The bytes are widened to long before shifting, so a top byte of 0x80 or more cannot turn the
    /// value negative.
    /// </summary>
    static long BigEndian(byte[] b, int at) => ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3];
}
