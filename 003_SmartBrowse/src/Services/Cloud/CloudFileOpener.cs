using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Serilog;

namespace SmartBrowse.Services.Cloud;

/// <summary>File + browser opening for cloud content. Thin shells over <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
public static class CloudFileOpener
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// GETs <paramref name="url"/> into <paramref name="folder"/>, writing a <c>.part</c> temp and
    /// renaming on success so callers never see a partial file — restarting is a full re-download.
    /// </summary>
    /// <remarks>
    /// THROWS <see cref="DocumentSaveException"/> / <see cref="HttpRequestException"/> to the caller. Callers
    /// MUST catch — on a UI click path it is fire-and-forget, so an escaping throw becomes an
    /// unobserved task fault.
    /// </remarks>
    public static async Task<string> DownloadToFolderAsync(string url, string folder, string fileName, CancellationToken ct = default)
    {
        // An empty URL yields an empty path instead of throwing; OpenFile ignores an empty path,
        // so the pair is a no-op.
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        using HttpResponseMessage resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // The whole body is buffered before any file is touched, so a network failure never leaves
        // a .part behind.
        byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

        string? finalPath = null;
        string? partPath = null;
        try
        {
            finalPath = Path.Combine(folder, Sanitize(fileName, "document"));
            partPath = finalPath + ".part";
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(partPath, bytes);
            // File.Move does not overwrite here, so an existing copy is removed first;
            // re-downloading the same name replaces it.
            if (File.Exists(finalPath))
                File.Delete(finalPath);
            File.Move(partPath, finalPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PathTooLongException
                                        or NotSupportedException or ArgumentException)
        {
            // Cleanup failures are only logged so the original save error is the one rethrown.
            TryDeletePart(partPath);
            throw new DocumentSaveException(ex);
        }
        return finalPath;
    }

    private static void TryDeletePart(string? partPath)
    {
        try { if (File.Exists(partPath)) File.Delete(partPath); }
        catch (Exception cleanup) { Log.Debug(cleanup, "Cloud document: could not clean up {Part}", partPath); }
    }

    /// <summary>Launch a local file with its associated app; with no app, reveal it in Explorer.</summary>
    public static void OpenFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            Log.Information(ex, "No application for {Path} — revealing it in Explorer", path);
            // Quotes keep paths with spaces intact in the /select argument.
            Process.Start(new ProcessStartInfo("explorer.exe",
                "/select,\"" + path + "\"")
            { UseShellExecute = true });
        }
    }

    private static string Sanitize(string s, string fallback)
    {
        string cleaned = string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            cleaned = cleaned.Replace(c, '_');
        // Names made only of dots, e.g. "..", fall back so the path cannot point at a parent
        // folder.
        return cleaned.Trim('.').Length == 0 ? fallback : cleaned;
    }

    /// <summary>
    /// Open a URL in the default browser. No <c>https://</c> is added to a scheme-less email address
    /// (that breaks it); the address gets <c>mailto:</c> instead.
    /// </summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        string trimmed = url.Trim();
        if (trimmed.IndexOf('@', StringComparison.Ordinal) > 0
            && trimmed.IndexOf("://", StringComparison.Ordinal) < 0
            && !trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "mailto:" + trimmed;
        }
        else if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                 && !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                 && !trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // Any other scheme-less text, e.g. "example.com", is assumed to be a web address.
            trimmed = "https://" + trimmed;
        }

        Process.Start(new ProcessStartInfo(trimmed) { UseShellExecute = true });
    }
}
