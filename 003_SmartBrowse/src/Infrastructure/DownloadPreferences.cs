/*
 * Stores the download folder and the after-download mode in the shared UI settings store. An empty
 * stored folder means none was chosen, and Folder then falls back to DefaultFolder, which is
 * recomputed from the user's profile on each read. AfterDownload round-trips through
 * DownloadPaths' string form of the mode.
 */
using System;
using System.IO;
using Lordador.UI.Helpers;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.Infrastructure;

// Where cloud downloads land, and what happens after a download.
internal static class DownloadPreferences
{
    private const string FolderKey = "smartbrowse.cloud.downloadFolder";
    private const string AfterDownloadKey = "smartbrowse.cloud.afterDownload";

    /// <summary>Where downloads go when no folder has been chosen.</summary>
    public static string DefaultFolder
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Falls back from Documents to the user profile and then to the temp folder, taking
            // the first that is not empty.
            if (string.IsNullOrEmpty(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
                home = Path.GetTempPath();

            // Example: Documents at C:\Users\a\Documents gives
            // C:\Users\a\Documents\Lordador\Downloads.
            return Path.Combine(home, "Lordador\\Downloads");
        }
    }

    public static string Folder
    {
        get
        {
            var stored = UiSettingsStore.Get(FolderKey);
            return string.IsNullOrEmpty(stored) ? DefaultFolder : stored;
        }
        set
        {
            // Treat the default as "not chosen" so it keeps tracking wherever
            // the profile points.
            if (string.IsNullOrEmpty(value) || IsDefaultFolder(value))
                UiSettingsStore.Set(FolderKey, string.Empty);
            else
                UiSettingsStore.Set(FolderKey, value);
        }
    }

    /// <summary>
    /// True only when a non-default path is stored; the setter stores the default itself as empty,
    /// so choosing the default folder makes this false.
    /// </summary>
    public static bool IsCustomFolder
    {
        get => !string.IsNullOrEmpty(UiSettingsStore.Get(FolderKey));
    }

    public static AfterDownloadMode AfterDownload
    {
        get => DownloadPaths.ParseMode(UiSettingsStore.Get(AfterDownloadKey));
        set => UiSettingsStore.Set(AfterDownloadKey, DownloadPaths.ModeValue(value));
    }

    private static bool IsDefaultFolder(string value)
    {
        try
        {
            // Compares full paths without trailing separators and ignoring case, so
            // "C:\Users\a\Documents\Lordador\Downloads\" matches the default computed in the
            // example above.
            return string.Equals(
                Path.GetFullPath(value).TrimEnd('\\', '/'),
                Path.GetFullPath(DefaultFolder).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that GetFullPath rejects counts as not the default, so the setter stores it
            // as given.
            return false;
        }
    }
}
