namespace Production.Services.Data.Viewpoints;

/// <summary>
/// The comment-attachment size limit: each attachment must be at most 20 MB. This pre-check replaces
/// a failed upload round trip with a local message.
/// </summary>
public static class BcfAttachmentLimits
{
    /// <summary>The 20 MB per-file limit (a binary megabyte: 1 MB = 1,048,576 bytes).</summary>
    public const long MaxAttachmentBytes = 20_971_520L;

    /// <summary>Bytes per mebibyte, for reporting sizes (1 MB = 1,048,576 bytes).</summary>
    private const double BytesPerMebibyte = 1_048_576d;

    /// <summary>True when a body of this size can be uploaded as a comment attachment (positive and not over the limit).</summary>
    public static bool Fits(long byteCount) => byteCount > 0 && byteCount <= MaxAttachmentBytes;

    /// <summary>Bytes as mebibytes, rounded to two places for the "too large" message.</summary>
    public static double ToMebibytes(long byteCount) => Math.Round(byteCount / BytesPerMebibyte, 2);
}
