using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Restart-safe upload intent: the minimal facts needed to resume a Publish after a
/// crash, kill, or network drop. Carries the submit response (<see cref="SubmissionId"/>
/// + per-file upload targets) and each file's identity (length + last-write). It holds
/// no presigned URLs or tokens; only disk identity is recorded, which is enough to
/// detect a file changed between runs.
/// </summary>
public sealed class UploadManifest
{
    public string SubmissionId { get; set; } = string.Empty;
    public string FamilyId { get; set; } = string.Empty;
    public string OwnerUserId { get; set; } = string.Empty;

    /// <summary>The resumable must-upload facts, in the order the server declared them.</summary>
    public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
}

/// <summary>
/// One approved file's resume record: the server's <see cref="UploadFileSpec"/>
/// plus its local identity; <see cref="Capture"/> builds one from a local file and spec.
/// </summary>
public sealed class ManifestFile
{
    /// <summary>Absolute local path of the file the run will upload.</summary>
    public string LocalPath { get; set; } = string.Empty;

    /// <summary>Byte length at capture — a quick identity check on restart.</summary>
    public long Length { get; set; }

    /// <summary>Local last-write time (UTC) at capture — the second identity check.</summary>
    public DateTime LastWriteUtc { get; set; }

    /// <summary>
    /// The submit response's upload target for this file.
    /// </summary>
    public UploadFileSpec Spec { get; set; } = new UploadFileSpec();

    /// <summary>File entity id once confirmed; null until then.</summary>
    public string FileId { get; set; }

    /// <summary>Whether the file has been marked confirmed.</summary>
    public bool Confirmed { get; set; }

    /// <summary>
    /// Builds the on-disk record for one approved file from the server's
    /// <paramref name="spec"/>, capturing identity from the file as it stands now. Throws
    /// if the file does not exist — the caller is about to stream these exact bytes, so a
    /// missing file is a programming error worth surfacing rather than recording.
    /// </summary>
    public static ManifestFile Capture(string localPath, UploadFileSpec spec)
    {
        // Rejects null and empty paths before FileInfo, which would throw a less specific error.
        if (string.IsNullOrEmpty(localPath)) throw new ArgumentException("localPath required", nameof(localPath));
        var info = new FileInfo(localPath);
        if (!info.Exists) throw new FileNotFoundException("File not found", localPath);
        return new ManifestFile
        {
            LocalPath = info.FullName,
            Length = info.Length,
            LastWriteUtc = DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc),
            Spec = spec ?? throw new ArgumentNullException(nameof(spec)),
        };
    }
}

/// <summary>
/// Sidecar persistence of resume intent. One JSON file per submission under
/// <c>%APPDATA%\Lordador\SmartBrowse\community-uploads\{SubmissionId}.json</c>.
/// </summary>
public sealed class UploadManifestStore
{
    // Allowed submission id shape: letters, digits and dashes, 1-64 characters.
    // The submit response is server-provided, so guard the path against traversal.
    private static readonly Regex SafeId = new Regex(@"^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// One shared settings object: indented for readability on disk, dates written and read as UTC,
    /// unknown members ignored so a newer manifest still loads.
    /// </summary>
    private static readonly Newtonsoft.Json.JsonSerializerSettings Json = new Newtonsoft.Json.JsonSerializerSettings
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
        DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTime,
        MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore, // forward-compatible
    };

    private readonly string _directory;

    /// <summary>Creates a store rooted at <paramref name="directory"/>. Tests pass a temp dir.</summary>
    public UploadManifestStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("directory required", nameof(directory));
        _directory = directory;
    }

    /// <summary>The default manifest directory.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "SmartBrowse", "community-uploads");

    /// <summary>Absolute manifest directory this store writes to.</summary>
    public string DirectoryPath => _directory;

    /// <summary>
    /// Persists <paramref name="m"/> for its submission id. Writes via temp + replace,
    /// so a reader never observes a torn file: it either sees the previous complete
    /// manifest or the new complete one.
    /// </summary>
    public void Save(UploadManifest m)
    {
        if (m == null) throw new ArgumentNullException(nameof(m));
        if (!IsSafe(m.SubmissionId)) throw new ArgumentException("Invalid submission id", nameof(m));

        // Creates the directory on every save; this is a no-op when it already exists.
        Directory.CreateDirectory(_directory);
        string final = PathFor(m.SubmissionId);
        // The temp file sits beside the final file, so the replace or move stays on the same
        // volume.
        string tmp = final + ".tmp";

        try
        {
            File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(m, Json), new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save falls back to a move.
            if (File.Exists(final)) File.Replace(tmp, final, null);
            else File.Move(tmp, final);
        }
        catch
        {
            // On any failure the partial temp file is removed and the original exception is
            // rethrown unchanged.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// The saved manifest for <paramref name="submissionId"/>, or null when absent,
    /// unreadable, or corrupt — a bad manifest simply means there is nothing to resume.
    /// </summary>
    public UploadManifest TryLoad(string submissionId)
    {
        // An id failing the pattern is treated like a missing manifest rather than an error.
        if (!IsSafe(submissionId)) return null;
        string path = PathFor(submissionId);
        try
        {
            if (!File.Exists(path)) return null;
            var m = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadManifest>(File.ReadAllText(path, Encoding.UTF8), Json);
            // A file whose stored id differs from the requested one is rejected, so a renamed or
            // copied manifest is not resumed under the wrong submission.
            if (m == null || !string.Equals(m.SubmissionId, submissionId, StringComparison.Ordinal)) return null;
            // Normalises a missing "Files" array to empty instead of rejecting the manifest.
            if (m.Files == null) m.Files = new List<ManifestFile>();
            // One null entry or null spec invalidates the whole manifest rather than resuming a
            // partial list.
            foreach (var f in m.Files) if (f == null || f.Spec == null) return null;
            return m;
        }
        catch (IOException) { return null; }
        catch (Newtonsoft.Json.JsonException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Removes the manifest and any leftover temp file. Never throws on a missing file.</summary>
    public void Delete(string submissionId)
    {
        if (!IsSafe(submissionId)) return;
        string path = PathFor(submissionId);
        // Deletes the temp file first, so a half-finished save cannot survive the manifest it
        // belongs to.
        TryDelete(path + ".tmp");
        // Unlike the temp cleanup, failures deleting the manifest itself propagate.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Only called after IsSafe, so the id cannot contain separators or dots.
    /// </summary>
    private string PathFor(string submissionId) =>
        Path.Combine(_directory, submissionId + ".json");

    private static bool IsSafe(string id) => !string.IsNullOrEmpty(id) && SafeId.IsMatch(id);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* best effort — a stale tmp is harmless */ }
        catch (UnauthorizedAccessException) { /* best effort */ }
    }
}
