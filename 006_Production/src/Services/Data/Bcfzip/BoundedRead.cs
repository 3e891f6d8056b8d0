using System.IO;

namespace Production.Services.Data.Bcfzip;

internal static class BoundedRead
{
    /// <summary>
    /// Reads the whole stream, or returns null as soon as more than <paramref name="cap"/> bytes have come in.
    /// </summary>
    public static byte[]? ToArray(Stream source, long cap, out long seen)
    {
        seen = 0;
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            seen += read;
            // Seen counts the chunk that crossed the cap, so it can exceed cap by up to one chunk
            // less a byte; that chunk is never buffered.
            if (seen > cap) return null;
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
