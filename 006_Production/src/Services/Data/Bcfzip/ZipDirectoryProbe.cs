using System;
using System.IO;
using Serilog;

namespace Production.Services.Data.Bcfzip
{
    /// <summary>
    /// A count of the central-directory record headers a ZIP declares.
    /// </summary>
    internal readonly struct ZipDirectoryCount
    {
        public ZipDirectoryCount(bool readable, int records)
        {
            Readable = readable;
            Records = records;
        }

        public bool Readable { get; }
        public int Records { get; }
    }

    /// <summary>
    /// Counts the central-directory record headers a ZIP declares, without lifting it.
    /// </summary>
    internal static class ZipDirectoryProbe
    {
        /// <summary>
        /// The end record is 22 bytes plus a comment of up to 65535, so the last 65557 bytes always
        /// contain it.
        /// </summary>
        private const int EocdSize = 22;
        private const int MaxComment = 0xFFFF;
        private const int RecordSize = 46;

        /// <summary>
        /// The central-directory record headers a ZIP declares. Only the end record and the
        /// directory headers are read; no entry payload is decompressed.
        /// </summary>
        public static ZipDirectoryCount Count(Stream seekable, int stopAfter)
        {
            // The stream's position is restored in finally so the caller can go on reading it
            // afterwards.
            long origin = seekable.Position;
            try
            {
                long length = seekable.Length;

                int tail = (int)Math.Min(length, EocdSize + MaxComment);
                if (tail < EocdSize)
                    return Unreadable();

                long at = length - tail;
                var window = new byte[tail];
                if (!ReadAt(seekable, at, window, tail))
                    return Unreadable();

                int eocd = -1;
                // Scans backwards so the last signature wins, since a comment's bytes may also
                // contain one.
                for (int i = tail - EocdSize; i >= 0; i--)
                {
                    if (window[i] == 0x50 && window[i + 1] == 0x4B
                        && window[i + 2] == 0x05 && window[i + 3] == 0x06)
                    {
                        eocd = i;
                        break;
                    }
                }
                if (eocd < 0)
                    return Unreadable();

                // ZIP64 is refused whole: any 32-bit sentinel in the end record marks it.
                int disk = Field16(window, eocd + 4);
                int space = Field16(window, eocd + 6);
                int onThis = Field16(window, eocd + 8);
                int total = Field16(window, eocd + 10);
                uint size = ReadUInt32(window, eocd + 12);
                uint offset = ReadUInt32(window, eocd + 16);
                // 0xFFFF is also the largest 16-bit value, so it doubles as the ZIP64 sentinel
                // check.
                if (disk == MaxComment || space == MaxComment || onThis == MaxComment ||
                    total == MaxComment || size == uint.MaxValue || offset == uint.MaxValue)
                    return Unreadable();

                // A Zip64 locator sits immediately before the end record; an archive
                // carrying it is refused.
                if (eocd >= 20 && ReadUInt32(window, eocd - 20) == 0x07064B50)
                    return Unreadable();

                // The locator may start before the bytes read into the window.
                if (eocd < 20 && at + eocd >= 20)
                {
                    var locator = new byte[4];
                    if (ReadAt(seekable, at + eocd - 20, locator, 4)
                        && ReadUInt32(locator, 0) == 0x07064B50)
                        return Unreadable();
                }

                // The offset is taken as unsigned, so it is never negative, only possibly past the
                // end.
                long directory = ReadUInt32(window, eocd + 16);
                if (directory < 0 || directory >= length)
                    return Unreadable();

                var header = new byte[RecordSize];
                long position = directory;
                int records = 0;
                // Walking stops at the first header without the central-directory signature; the
                // declared total is not trusted.
                while (position + RecordSize <= length)
                {
                    if (!ReadAt(seekable, position, header, RecordSize) ||
                        ReadUInt32(header, 0) != 0x02014B50)
                        break;

                    // File name, extra field and comment lengths follow the fixed 46 bytes.
                    // Example: 46 + 10 + 0 + 0 moves 56 bytes on.
                    long variable = Field16(header, 28) + Field16(header, 30) + Field16(header, 32);
                    position = position + RecordSize + variable;
                    // A record running past the end of the stream is not counted.
                    if (position > length)
                        break;

                    records++;
                    // The caller needs to tell "exactly this many" from "more than this".
                    // Stopping here keeps a declared two-billion-record directory cheap as well.
                    if (records > stopAfter)
                        return new ZipDirectoryCount(readable: true, records: stopAfter + 1);
                }

                return new ZipDirectoryCount(readable: true, records: records);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException
                                        || ex is NotSupportedException || ex is ObjectDisposedException)
            {
                return Unreadable();
            }
            finally
            {
                try { seekable.Position = origin; }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException
                                           || ex is NotSupportedException || ex is ObjectDisposedException)
                { Log.Warning(ex, "BCF probe could not restore the stream position"); }
            }
        }

        private static ZipDirectoryCount Unreadable() => new ZipDirectoryCount(readable: false, records: 0);

        private static bool ReadAt(Stream s, long position, byte[] buffer, int count)
        {
            s.Position = position;
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buffer, got, count - got);
                // A short read means the stream ended early and counts as unreadable, not as a
                // partial buffer.
                if (n <= 0)
                    return false;
                got += n;
            }
            return true;
        }

        private static int Field16(byte[] b, int at) => b[at] | (b[at + 1] << 8);

        private static uint ReadUInt32(byte[] b, int at) =>
            (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
    }
}
