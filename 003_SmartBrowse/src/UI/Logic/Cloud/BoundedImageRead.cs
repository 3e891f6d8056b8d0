namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>The fail-soft image read contract of <c>GET /v1/image</c>, hoisted out of
/// <c>CloudApi.FetchImageBytesAsync</c>: the hard 8 MiB cap, rejecting an oversize body
/// whatever the producer declared. Image loading is the background surface that repaints the card
/// grids — an absent image must cost one placeholder glyph, never the rest of the page.</summary>
public static class BoundedImageRead
{
    /// <summary>Hard client-side ceiling, identical to the server's. A thumbnail is bounded by
    /// construction; the catalogue is requested at the thumbnail bound.</summary>
    public const long MaxImageBytes = 8L * 1024 * 1024;

    /// <summary>True when the producer's stated size already exceeds the cap — the declared
    /// length(s) are checked before any body byte is read.</summary>
    public static bool DeclaredTooLarge(long? contentLength, long cap = MaxImageBytes) =>
        contentLength.HasValue && contentLength.Value > cap;

    /// <summary>Reads at most <paramref name="cap"/> bytes; returns null — never a truncated
    /// prefix — when the body exceeds the cap.</summary>
    public static async Task<byte[]?> ReadAtMostAsync(Stream source, long cap = MaxImageBytes,
        CancellationToken ct = default)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (cap < 0) throw new ArgumentOutOfRangeException(nameof(cap));
        var buffer = new byte[81920];
        using var ms = new MemoryStream();
        long total = 0;
        while (true)
        {
            // Never read more than one byte past the cap: a body longer than the cap is
            // unusable, and this bounds what the reader can ever be made to buffer.
            var want = (int)Math.Min(buffer.Length, cap + 1 - total);
            // Zero or less means total already passed the cap, so the body is oversize and no
            // prefix is returned.
            if (want <= 0) return null;
            var read = await source.ReadAsync(buffer, 0, want, ct).ConfigureAwait(false);
            // End of stream within the cap: the whole body is returned, an empty array when the
            // stream was empty.
            if (read <= 0)
            {
                return ms.ToArray();
            }
            total += read;
            // The one extra byte allowed by want lands here: reading cap + 1 proves the body is
            // oversize without buffering more.
            if (total > cap) return null;
            ms.Write(buffer, 0, read);
        }
    }
}
