using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;
using Serilog;

namespace Production.Services.Data.Viewpoints;

/// <summary>Reads the bytes of a BCF attachment from where the portal stored them.</summary>
public interface IBcfAttachmentReader
{
    Guid CurrentUserId { get; }
    Task<byte[]> ReadAttachmentAsync(string key, CancellationToken ct);
}

/// <summary>The answer of <see cref="BcfAttachmentFileCache.EnsureLocalAsync"/>.</summary>
public sealed class AttachmentFetch
{
    public bool Succeeded { get; init; }
    public string? Path { get; init; }
    public string? FailureCode { get; init; }
}

/// <summary>
/// Keeps the attachments a user opened as files on this machine, one folder per user, so the
/// shell and the image viewer can open them.
/// </summary>
public sealed class BcfAttachmentFileCache
{
    private readonly IBcfAttachmentReader _reader;
    private readonly string _root;

    public BcfAttachmentFileCache(IBcfAttachmentReader reader) : this(reader, DefaultRoot) { }

    public BcfAttachmentFileCache(IBcfAttachmentReader reader, string rootDirectory)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _root = rootDirectory;
    }

    public static string DefaultRoot =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lordador", "Production", "attachments");

    public async Task<AttachmentFetch> EnsureLocalAsync(BcfAttachment attachment, CancellationToken ct)
    {
        if (attachment == null || !BcfAttachmentRules.IsAttachmentKey(attachment.StorageKey))
            return new AttachmentFetch { FailureCode = "bad_key" };
        Guid user = _reader.CurrentUserId;
        if (user == Guid.Empty) return new AttachmentFetch { FailureCode = "offline" };

        string path = System.IO.Path.Combine(_root, user.ToString("D"), attachment.Id.ToString("D"), SafeFileName(attachment.FileName));
        try
        {
            if (File.Exists(path)) return new AttachmentFetch { Succeeded = true, Path = path };
            byte[] bytes = await _reader.ReadAttachmentAsync(attachment.StorageKey, ct).ConfigureAwait(false);
            if (bytes == null) return new AttachmentFetch { FailureCode = "unavailable" };
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return new AttachmentFetch { Succeeded = true, Path = path };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Attachment could not be kept locally: {Id}", attachment.Id);
            return new AttachmentFetch { FailureCode = "write_failed" };
        }
    }

    /// <summary>The file name as the portal gave it, reduced to one safe segment.</summary>
    private static string SafeFileName(string? name)
    {
        string s = System.IO.Path.GetFileName((name ?? "").Replace('\\', '/').Split('/').Last());
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Trim().Trim('.');
        return s.Length == 0 ? "attachment" : s;
    }
}

/// <summary>The rules the conversation applies to file attachments.</summary>
public static class BcfAttachmentRules
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    private static readonly HashSet<string> NeverOpened = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".lnk", ".url", ".hta", ".cpl",
        ".dll", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".jar", ".reg", ".appref-ms",
    };

    /// <summary>A storage key the download function may be asked for: a relative key under <c>bcf/</c>.</summary>
    public static bool IsAttachmentKey(string? key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > 1024 || key.IndexOf('\\') >= 0 || key.IndexOf('\0') >= 0) return false;
        var parts = key.Split('/');
        return parts.Length >= 3 && parts[0] == "bcf" && parts.All(p => p.Length > 0 && p != "." && p != "..");
    }

    public static bool IsImage(string? mime, string? fileName) =>
        (mime != null && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && !mime.Contains("svg", StringComparison.OrdinalIgnoreCase))
        || (fileName != null && ImageExtensions.Contains(Path.GetExtension(fileName)));

    /// <summary>A size for people: bytes, then KB, then MB, with the unit word from the strings.</summary>
    public static string FormatSize(long bytes, Func<string, string> text, CultureInfo culture)
    {
        if (bytes < 1024) return bytes.ToString(culture) + " " + text("Bcf_SizeBytes");
        if (bytes < 1024 * 1024) return (bytes / 1024d).ToString("0.#", culture) + " " + text("Bcf_SizeKb");
        return (bytes / (1024d * 1024)).ToString("0.#", culture) + " " + text("Bcf_SizeMb");
    }

    /// <summary>Whether a downloaded file may be handed to the Windows shell: never a program or a script.</summary>
    public static bool MayOpenWithShell(string? path) =>
        !string.IsNullOrEmpty(path) && Path.GetExtension(path) is { Length: > 0 } ext && !NeverOpened.Contains(ext);

    public static Dictionary<Guid, List<BcfAttachment>> ByComment(IEnumerable<BcfAttachment> attachments) =>
        (attachments ?? Enumerable.Empty<BcfAttachment>())
            .Where(a => a?.CommentId != null)
            .GroupBy(a => a.CommentId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

    /// <summary>Attachments that hang on the topic itself rather than on a comment.</summary>
    public static int TopicLevelCount(IEnumerable<BcfAttachment> attachments) =>
        (attachments ?? Enumerable.Empty<BcfAttachment>()).Count(a => a != null && a.CommentId == null);
}
