/*
 * Stores member photos as files on disk and reads them back as frozen WPF images, treating a file
 * older than seven days as missing. Reading and writing map a user id to the same file name, and
 * both turn any failure into a debug log entry, so callers get null or nothing instead of an
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// Disk cache of member photos: %LOCALAPPDATA%\Lordador\SynthesisCockpit\avatars\&lt;user id&gt;,
/// kept a week.
/// </summary>
public static class AvatarHelper
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lordador", "SynthesisCockpit", "avatars");

    private static string? PathFor(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return null;
        // Drops every character except letters, digits, '-' and '_', so "a/b" and "ab" both map to
        // ab.img.
        var safe = new string(userId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return safe.Length == 0 ? null : Path.Combine(CacheFolder, safe + ".img");
    }

    public static ImageSource? TryGetPhoto(string userId)
    {
        try
        {
            var path = PathFor(userId);
            if (path == null || !File.Exists(path)) return null;
            // Age counts from the last write, so every save restarts the week.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > MaxAge) return null;
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // The whole file is read into memory before decoding, and OnLoad decodes it when
            // EndInit runs.
            img.StreamSource = new MemoryStream(File.ReadAllBytes(path));
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception ex)
        {
            LogService.Debug("Avatar cache read failed: {Message}", ex.Message);
            return null;
        }
    }

    public static void TrySaveToCache(string userId, byte[] data)
    {
        try
        {
            var path = PathFor(userId);
            if (path == null || data == null || data.Length == 0) return;
            Directory.CreateDirectory(CacheFolder);
            File.WriteAllBytes(path, data);
        }
        catch (Exception ex) { LogService.Debug("Avatar cache write failed: {Message}", ex.Message); }
    }
}
