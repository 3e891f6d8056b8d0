/*
 * Validates and describes the files a community publication uploads: type sniffing from the first
 * bytes, per-kind checks, hashing, upload specs and manifests. A caller reads a file's head with
 * ReadHead, passes SniffContentType's answer and the length to the matching Check method, and
 * uploads only when that returns None. Passing files then become PlannedFile specs through Rfa,
 * Thumbnail, Image or Document. Order arranges them into the list the server expects, and
 * BuildManifest captures that list, so manifest indexes follow that order for ReplaceFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Single source of truth for the FILE rules — shared by the review view and the publish dialog, so the number on screen and the number in the Worker can never disagree.
/// </summary>
public static class CommunityPublishFiles
{
    public const string KindRfa = "rfa";
    public const string KindThumb = "thumb";
    public const string KindImage = "image";
    public const string KindDocument = "document";

    public const string TypeRfa = "application/octet-stream";
    public const string TypePdf = "application/pdf";
    public const string TypePng = "image/png";
    public const string TypeJpeg = "image/jpeg";
    public const string TypeWebp = "image/webp";

    public const string DocKindDatasheet = "datasheet";

    /// <summary>PNG is 8 bytes, JPEG 3, WebP/RIFF 12 — 16 covers all of them with room.</summary>
    public const int HeadBytes = 16;
    /// <summary>
    /// The name and title limits are separate from FileNameMaxChars: a document basename is held to
    /// 120 characters, while RFA and image names may run to 200.
    /// </summary>
    public const int DocumentNameMaxChars = 120;
    public const int DocumentTitleMaxChars = 120;
    public const int FileNameMaxChars = 200;

    /// <summary>
    /// What the bytes say they are.
    /// </summary>
    public static string? SniffContentType(byte[]? head)
    {
        // A null head gives null, which every Check method treats as a BadType, the same as bytes
        // that match no signature.
        if (head == null)
        {
            return null;
        }

        if (StartsWith(head, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
        {
            return TypePng;
        }

        if (StartsWith(head, 0, 0xFF, 0xD8, 0xFF))
        {
            return TypeJpeg;
        }

        // WebP needs two signatures, one at offset 0 and one at offset 8, so a head shorter than
        // 12 bytes can never match it.
        if (StartsWith(head, 0, 0x52, 0x49, 0x46, 0x46) && StartsWith(head, 8, 0x57, 0x45, 0x42, 0x50))
        {
            return TypeWebp;
        }

        if (StartsWith(head, 0, 0x25, 0x50, 0x44, 0x46))
        {
            return TypePdf;
        }

        return null;
    }

    private static bool StartsWith(byte[] head, int offset, params byte[] sig)
    {
        // A short head, such as one read from a tiny file, fails the match here instead of reading
        // past the array.
        if (head.Length < offset + sig.Length)
        {
            return false;
        }

        for (int i = 0; i < sig.Length; i++)
        {
            if (head[offset + i] != sig[i])
            {
                return false;
            }
        }

        return true;
    }

    public static byte[] ReadHead(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[HeadBytes];
        int read = 0;
        int n;
        // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
        // buffer is full or the stream ends.
        while (read < head.Length && (n = fs.Read(head, read, head.Length - read)) > 0)
        {
            read += n;
        }

        if (read == head.Length)
        {
            return head;
        }

        // A file shorter than 16 bytes gives a shorter array, and an empty file a zero-length one,
        // which sniffs as null.
        var exact = new byte[read];
        Array.Copy(head, exact, read);
        return exact;
    }

    public static string Extension(string? fileName)
    {
        string s = fileName ?? string.Empty;
        // Only the last dot counts and the result is lowercased, so "Plan.v2.PDF" gives "pdf",
        // while "README" and "name." both give an empty string.
        int dot = s.LastIndexOf('.');
        return dot < 0 ? string.Empty : s.Substring(dot + 1).ToLowerInvariant();
    }

    public static PublishFileProblem CheckRfa(string? fileName, long length)
    {
        // The extension is checked first, so a wrong extension reports BadType even when the file
        // is also empty or too large.
        if (Extension(fileName) != KindRfa)
        {
            return PublishFileProblem.BadType;
        }

        if (length <= 0)
        {
            return PublishFileProblem.Empty;
        }

        if (length > CommunityPublishRules.RfaMaxBytes)
        {
            return PublishFileProblem.TooLarge;
        }

        return SafeName(fileName, FileNameMaxChars) ? PublishFileProblem.None : PublishFileProblem.BadName;
    }

    public static PublishFileProblem CheckImage(string? fileName, long length, string? sniffedType)
    {
        string ext = Extension(fileName);
        if (ext != "png" && ext != "jpg" && ext != "jpeg" && ext != "webp")
        {
            return PublishFileProblem.BadType;
        }

        // The bytes must agree with the extension's family, but not with the exact extension: a
        // .png file holding JPEG bytes still passes.
        if (sniffedType != TypePng && sniffedType != TypeJpeg && sniffedType != TypeWebp)
        {
            return PublishFileProblem.BadType;
        }

        if (length <= 0)
        {
            return PublishFileProblem.Empty;
        }

        if (length > CommunityPublishRules.ImageMaxBytes)
        {
            return PublishFileProblem.TooLarge;
        }

        return SafeName(fileName, FileNameMaxChars) ? PublishFileProblem.None : PublishFileProblem.BadName;
    }

    public static PublishFileProblem CheckDocument(string? fileName, long length, string? sniffedType)
    {
        if (Extension(fileName) != "pdf" || sniffedType != TypePdf)
        {
            return PublishFileProblem.BadType;
        }

        if (length <= 0)
        {
            return PublishFileProblem.Empty;
        }

        if (length > CommunityPublishRules.DocumentMaxBytes)
        {
            return PublishFileProblem.TooLarge;
        }

        // The name is trimmed once here; SafeName trims again, so surrounding spaces never count
        // against the 120-character limit.
        string name = (fileName ?? string.Empty).Trim();

        // the basename becomes the document name and has to be safe to show anywhere.
        if (name.StartsWith(".", StringComparison.Ordinal) || !SafeName(name, DocumentNameMaxChars))
        {
            return PublishFileProblem.BadName;
        }

        return PublishFileProblem.None;
    }

    public static PublishFileProblem CheckThumbnail(string? fileName, long length, string? sniffedType)
    {
        string ext = Extension(fileName);
        // A thumbnail accepts only PNG and JPEG, not WebP, and skips the name check because
        // Thumbnail replaces its name with a fixed one.
        if ((ext != "png" && ext != "jpg" && ext != "jpeg") || (sniffedType != TypePng && sniffedType != TypeJpeg))
        {
            return PublishFileProblem.BadType;
        }

        if (length <= 0)
        {
            return PublishFileProblem.Empty;
        }

        // The limit is inclusive: exactly ThumbMaxBytes passes, one byte more is TooLarge.
        return length > CommunityPublishRules.ThumbMaxBytes ? PublishFileProblem.TooLarge : PublishFileProblem.None;
    }

    private static bool SafeName(string? name, int max)
    {
        string n = (name ?? string.Empty).Trim();
        // Length is measured after trimming, so "  a.rfa  " counts as 5 characters; a blank or
        // whitespace-only name fails.
        if (n.Length == 0 || n.Length > max)
        {
            return false;
        }

        // these names end up in URLs and file paths. Unicode is allowed (a material name is legitimately in a local script); control characters and path separators are not.
        foreach (char c in n)
        {
            // Characters below a space and 127 are the ASCII control characters; any character
            // above is allowed.
            if (c < ' ' || c == 127 || c == '/' || c == '\\')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The basename without its extension, as much as fits.</summary>
    public static string DocumentTitle(string? fileName)
    {
        // Path.GetFileName drops any folder part first, so a full path gives the same title as its
        // basename.
        string file = Path.GetFileName(fileName ?? string.Empty);
        int dot = file.LastIndexOf('.');
        string stem = (dot >= 0 ? file.Substring(0, dot) : file).Trim();

        if (stem.Length == 0)
        {
            // A name that is only an extension, such as ".pdf", leaves an empty stem and gets the
            // fixed title "Document".
            return "Document";
        }

        // A stem longer than 120 characters is cut at 120 and then loses any trailing spaces the
        // cut leaves, so the title can be shorter than the limit.
        return stem.Length <= DocumentTitleMaxChars ? stem : stem.Substring(0, DocumentTitleMaxChars).TrimEnd();
    }

    /// <summary>
    /// Computed locally — the worker cannot recompute what the publisher actually uploaded.
    /// </summary>
    public static string Sha256Hex(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using SHA256 sha = SHA256.Create();
        // ComputeHash reads from the stream's current position to its end, so a stream that has
        // already been read must be rewound first to hash the whole file.
        byte[] hash = sha.ComputeHash(stream);

        var sb = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            // Each byte gives two lowercase hex digits, so the result is always 64 characters.
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    public static string Sha256HexOfFile(string path)
    {
        using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        return Sha256Hex(fs);
    }

    public static PlannedFile Rfa(string path, long length, string sha256) => new PlannedFile
    {
        LocalPath = path,
        Spec = new UploadFileSpec
        {
            Kind = KindRfa,
            FileName = Path.GetFileName(path),
            DeclaredBytes = length,
            ContentType = TypeRfa,
            Sha256 = sha256,
        },
    };

    public static PlannedFile Thumbnail(string path, long length, string contentType) => new PlannedFile
    {
        LocalPath = path,
        Spec = new UploadFileSpec
        {
            Kind = KindThumb,
            FileName = contentType == TypeJpeg ? "thumbnail.jpg" : "thumbnail.png",
            DeclaredBytes = length,
            ContentType = contentType,
        },
    };

    public static PlannedFile Image(string path, long length, string contentType) => new PlannedFile
    {
        LocalPath = path,
        Spec = new UploadFileSpec
        {
            Kind = KindImage,
            FileName = Path.GetFileName(path),
            DeclaredBytes = length,
            ContentType = contentType,
        },
    };

    public static PlannedFile Document(string path, long length) => new PlannedFile
    {
        LocalPath = path,
        Spec = new UploadFileSpec
        {
            Kind = KindDocument,
            FileName = Path.GetFileName(path).Trim(),
            DeclaredBytes = length,
            ContentType = TypePdf,
            DocKind = DocKindDatasheet,
            Title = DocumentTitle(path),
        },
    };

    /// <summary>
    /// The one order the server expects: RFA first (it is what the signed offer is for), the thumbnail second (it is what the public gallery shows), then images, then documents — each in the order the publisher arranged them.
    /// </summary>
    public static List<PlannedFile> Order(PlannedFile? rfa, PlannedFile? thumb, IEnumerable<PlannedFile>? images, IEnumerable<PlannedFile>? documents)
    {
        // Null entries, whether the RFA, the thumbnail or items inside either sequence, are
        // skipped, so the list holds only real files and can be empty.
        var list = new List<PlannedFile>();
        if (rfa != null)
        {
            list.Add(rfa);
        }

        if (thumb != null)
        {
            list.Add(thumb);
        }

        if (images != null)
        {
            foreach (var i in images)
            {
                if (i != null)
                {
                    list.Add(i);
                }
            }
        }

        if (documents != null)
        {
            foreach (var d in documents)
            {
                if (d != null)
                {
                    list.Add(d);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Capture BEFORE the offer is called — see <see cref="UploadManifest"/> for why.
    /// </summary>
    public static UploadManifest BuildManifest(string? submissionId, string? familyId, string? ownerUserId, IEnumerable<PlannedFile>? files)
    {
        // Null ids become empty strings rather than staying null.
        var m = new UploadManifest
        {
            SubmissionId = submissionId ?? string.Empty,
            FamilyId = familyId ?? string.Empty,
            OwnerUserId = ownerUserId ?? string.Empty,
        };

        if (files != null)
        {
            foreach (var f in files)
            {
                if (f != null)
                {
                    // Each file is captured from its local path and spec at this moment; null
                    // entries are left out, so indexes match the input only when it has no nulls.
                    m.Files.Add(ManifestFile.Capture(f.LocalPath, f.Spec));
                }
            }
        }

        return m;
    }

    /// <summary>
    /// Replaces one file in a manifest that is already built — the shape and the order are kept.
    /// </summary>
    public static void ReplaceFile(UploadManifest m, int index, PlannedFile replacement)
    {
        if (m == null)
        {
            throw new ArgumentNullException(nameof(m));
        }

        if (replacement == null)
        {
            throw new ArgumentNullException(nameof(replacement));
        }

        // The index must point at an existing entry; the replacement overwrites it in place, so
        // the count and the other entries' positions stay the same.
        if (index < 0 || index >= m.Files.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        m.Files[index] = ManifestFile.Capture(replacement.LocalPath, replacement.Spec);
    }
}
