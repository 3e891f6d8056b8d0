using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The entries of one open archive, by their normalised names, with the bounds of
/// <see cref="BcfReadLimits"/> applied to every XML read. Notices gathered while reading
/// land in <see cref="Notices"/>.
/// </summary>
public sealed class BcfContainer
{
    private readonly Dictionary<string, ZipArchiveEntry> _entries;
    private readonly BcfReadLimits _limits;
    private long _xmlBytes;

    internal BcfContainer(Dictionary<string, ZipArchiveEntry> entries, BcfReadLimits limits)
    {
        _entries = entries;
        _limits = limits;
    }

    public List<BcfArchiveNotice> Notices { get; } = new();

    internal IEnumerable<string> EntryNames => _entries.Keys;

    public bool Exists(string entry) => entry != null && _entries.ContainsKey(entry);

    /// <summary>The entry as XML, or null (with a notice) when it is missing or not readable XML.</summary>
    public XDocument LoadXml(string entry)
    {
        if (entry == null || !_entries.TryGetValue(entry, out var zip)) return null;
        // The declared size is checked before the entry is opened. The bounded read below still
        // catches an entry that inflates past what it declares.
        if (zip.Length > _limits.MaxXmlEntryBytes)
            throw new BcfLimitException(new BcfReadFailure { Kind = BcfReadFailureKind.EntryTooLarge, Seen = zip.Length, Limit = _limits.MaxXmlEntryBytes, Where = entry });
        byte[] bytes;
        long seen;
        try
        {
            using var s = zip.Open();
            bytes = BoundedRead.ToArray(s, _limits.MaxXmlEntryBytes, out seen);
        }
        catch (InvalidDataException)
        {
            Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableEntry, Where = entry });
            return null;
        }
        // A null result means the stream ran past the cap even though the declared size passed.
        if (bytes == null)
            throw new BcfLimitException(new BcfReadFailure { Kind = BcfReadFailureKind.EntryTooLarge, Seen = seen, Limit = _limits.MaxXmlEntryBytes, Where = entry });
        // The total counts every load, so reading the same entry twice counts its bytes twice.
        _xmlBytes += bytes.Length;
        if (_xmlBytes > _limits.MaxTotalXmlBytes)
            throw new BcfLimitException(new BcfReadFailure { Kind = BcfReadFailureKind.TotalTooLarge, Seen = _xmlBytes, Limit = _limits.MaxTotalXmlBytes, Where = entry });
        // When parsing fails, the bytes stay counted toward the total.
        var doc = SafeXml.TryLoad(bytes, _limits.MaxXmlEntryBytes);
        if (doc == null) Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableEntry, Where = entry });
        return doc;
    }

    /// <summary>
    /// What a snapshot entry is, from its first bytes (a TGA, which has no signature, by its
    /// name); null, with a notice, when it is no image the import can send.
    /// </summary>
    public BcfArchiveImage ProbeImage(string entry)
    {
        if (entry == null || !_entries.TryGetValue(entry, out var zip)) return null;
        byte[] head;
        try
        {
            using var s = zip.Open();
            // 32 bytes cover the image signatures and, for a PNG, the header's width and height.
            head = new byte[32];
            int n = 0, r;
            while (n < head.Length && (r = s.Read(head, n, head.Length - n)) > 0) n += r;
            Array.Resize(ref head, n);
        }
        catch (InvalidDataException)
        {
            Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnreadableEntry, Where = entry });
            return null;
        }
        var kind = ImageSniff.KindOf(head);
        // The extension is trusted only when no signature matched.
        if (kind == BcfImageKind.Unsupported && entry.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
            kind = BcfImageKind.Tga;
        if (kind == BcfImageKind.Unsupported)
        {
            Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnsupportedImage, Where = entry });
            return null;
        }
        return new BcfArchiveImage
        {
            EntryName = entry,
            Kind = kind,
            DeclaredBytes = zip.Length,
            Pixels = kind == BcfImageKind.Png ? PngHeader.PixelsOf(head) : null,
        };
    }
}

/// <summary>Reads a .bcf / .bcfzip into a <see cref="BcfArchive"/> under <see cref="BcfReadLimits"/>.</summary>
public static class BcfArchiveReader
{
    public const string AssumedVersion = "2.1";
    private const string MarkupName = "markup.bcf";
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal) { "bcf.version", "project.bcfp" };

    public static BcfReadResult Read(Stream stream) => Read(stream, BcfReadLimits.Default);

    public static BcfReadResult Read(Stream stream, BcfReadLimits limits)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        try
        {
            if (stream.Length > limits.MaxFileBytes)
                return Fail(BcfReadFailureKind.FileTooLarge, stream.Length, limits.MaxFileBytes);

            // The central directory records are counted before ZipArchive builds its own list of
            // entries, so an oversized directory is refused first.
            var count = ZipDirectoryProbe.Count(stream, limits.MaxEntries);
            if (!count.Readable) return Fail(BcfReadFailureKind.NotBcf, 0, 0);
            if (count.Records > limits.MaxEntries)
                return Fail(BcfReadFailureKind.TooManyEntries, count.Records, limits.MaxEntries);

            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var notices = new List<BcfArchiveNotice>();
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            foreach (var e in zip.Entries)
            {
                // Directory entries hold no data and are skipped without a notice.
                if (e.FullName.EndsWith("/", StringComparison.Ordinal) || e.FullName.EndsWith("\\", StringComparison.Ordinal)) continue;
                var name = Bcfzip.EntryNames.Normalise(e.FullName, limits.MaxEntryNameChars);
                if (name == null) { notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnsafeEntryName, Where = e.FullName }); continue; }
                // After normalisation the first entry wins; a later one with the same normalised
                // name is noticed and dropped.
                if (entries.ContainsKey(name)) { notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.DuplicateEntry, Where = name }); continue; }
                entries[name] = e;
            }

            var container = new BcfContainer(entries, limits);
            container.Notices.AddRange(notices);

            // Only a markup.bcf exactly one folder deep counts: "abc/markup.bcf" matches, but
            // "markup.bcf" and "a/b/markup.bcf" do not.
            var markups = entries.Keys
                .Where(n => n.EndsWith("/" + MarkupName, StringComparison.Ordinal) && n.IndexOf('/') == n.Length - MarkupName.Length - 1)
                .ToList();
            // The topic cap applies before any markup is read.
            if (markups.Count > limits.MaxTopics)
                return Fail(BcfReadFailureKind.TooManyTopics, markups.Count, limits.MaxTopics);
            if (markups.Count == 0) return Fail(BcfReadFailureKind.NoTopics, 0, 0);

            string version = null;
            if (container.Exists("bcf.version"))
                version = MarkupReader.Attr(container.LoadXml("bcf.version")?.Root, "VersionId");

            var used = new HashSet<string>(StringComparer.Ordinal);
            var topics = new List<BcfArchiveTopic>();
            foreach (var markup in markups)
            {
                // The markup is marked used even when it proves unreadable, so it is not also
                // reported as an unstored file.
                used.Add(markup);
                // For example, "abc/markup.bcf" gives the folder "abc".
                var folder = markup[..^(MarkupName.Length + 1)];
                var doc = container.LoadXml(markup);
                if (doc == null) continue;
                var topic = MarkupReader.Read(doc, folder, markup, container, used);
                if (topic != null) topics.Add(topic);
            }

            // Entries that no topic used are reported, except the known root files.
            foreach (var name in container.EntryNames)
                if (!used.Contains(name) && !Known.Contains(name))
                    container.Notices.Add(new BcfArchiveNotice { Kind = BcfNoticeKind.UnstoredFile, Where = name });

            return new BcfReadResult
            {
                Archive = new BcfArchive
                {
                    Topics = topics,
                    Notices = container.Notices,
                    Version = version ?? AssumedVersion,
                    VersionAssumed = version == null,
                },
            };
        }
        catch (BcfLimitException ex) { return new BcfReadResult { Failure = ex.Failure }; }
        catch (InvalidDataException) { return Fail(BcfReadFailureKind.NotBcf, 0, 0); }
    }

    private static BcfReadResult Fail(BcfReadFailureKind kind, long seen, long limit) =>
        new() { Failure = new BcfReadFailure { Kind = kind, Seen = seen, Limit = limit } };
}

/// <summary>Reads one snapshot of an archive that is still open, when the import sends it.</summary>
public static class BcfArchiveImages
{
    public static BcfImageRead Read(Stream stream, string entryName, long maxBytes)
    {
        try
        {
            // The stream must still be open and seekable; it is rewound because the earlier read
            // left it elsewhere.
            stream.Position = 0;
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // Names are matched with the reader's normalisation and the default name limit, so a
            // BcfArchiveImage.EntryName finds its entry. As in the reader, the first match in zip
            // order wins.
            var entry = zip.Entries.FirstOrDefault(e =>
                string.Equals(EntryNames.Normalise(e.FullName, BcfReadLimits.Default.MaxEntryNameChars), entryName, StringComparison.Ordinal));
            if (entry == null) return new BcfImageRead { FailureCode = ImportImageRules.Missing };
            // The declared size is checked first; the bounded read then catches an entry larger
            // than it declares.
            if (entry.Length > maxBytes) return new BcfImageRead { FailureCode = ImportImageRules.TooLarge, Seen = entry.Length };
            using var s = entry.Open();
            var bytes = BoundedRead.ToArray(s, maxBytes, out long seen);
            return bytes == null
                ? new BcfImageRead { FailureCode = ImportImageRules.TooLarge, Seen = seen }
                : new BcfImageRead { Bytes = bytes, Seen = seen };
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return new BcfImageRead { FailureCode = ImportImageRules.Unreadable };
        }
    }
}
