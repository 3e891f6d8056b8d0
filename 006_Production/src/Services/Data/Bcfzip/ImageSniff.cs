namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Finds out what kind of image an archive holds, by what it is rather than what it is called: a file's name is
/// not evidence of its format. Header telling only, no decoding.
/// </summary>
public static class ImageSniff {
    /// <summary>What the bytes at the start of an image entry say it is; telling only, not a decoding.</summary>
    public static BcfImageKind KindOf(byte[]? head) {
        if (head is null) return BcfImageKind.Unsupported;
        // Eight bytes are needed for PNG and three for JPEG; a shorter head is Unsupported rather
        // than an index error.
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47
            && head[4] == 0x0D && head[5] == 0x0A && head[6] == 0x1A && head[7] == 0x0A) return BcfImageKind.Png;
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF) return BcfImageKind.Jpeg;
        return BcfImageKind.Unsupported;
    }
}
