/*
 * Persists a set of submission ids as a JSON string array under the user's roaming
 * application-data folder. Load returns an ordinal, case-sensitive set without null or empty ids.
 * MarkOpened adds one id to a set the caller holds and rewrites the file. Both take the same lock
 * around file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace SmartBrowse.Infrastructure;

/// <summary>
/// Submission ids whose refusal notice the designer has opened at least once.
/// Fail-soft: a corrupt/unreadable file reads as empty, persisted only on
/// a later successful toggle.
/// </summary>
internal static class CommunityOpenedRefusals
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "SmartBrowse", "community-opened-refusals.json");

    private static readonly object Gate = new();

    public static HashSet<string> Load()
    {
        lock (Gate)
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                    return new HashSet<string>(StringComparer.Ordinal);
                // A file holding JSON null gives a null list, which reads as an empty set.
                var list = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path, Encoding.UTF8));
                var set = new HashSet<string>(StringComparer.Ordinal);
                if (list != null)
                    foreach (var id in list)
                        if (!string.IsNullOrEmpty(id))
                            set.Add(id);
                return set;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// With null, the set is loaded first; otherwise the caller's set is mutated and returned,
    /// which saves a disk read.
    /// </summary>
    public static HashSet<string> MarkOpened(string submissionId, HashSet<string>? current)
    {
        var set = current ?? Load();
        // Empty ids and ids already present return without writing.
        if (string.IsNullOrEmpty(submissionId) || !set.Add(submissionId))
            return set;
        lock (Gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var path = FilePath;
                // Writing a .tmp file and swapping it in keeps an interrupted write from
                // truncating the saved list.
                var tmp = path + ".tmp";
                var json = JsonConvert.SerializeObject(new List<string>(set));
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Replace needs an existing target and File.Move fails on one, hence the
                // branch.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Transient failure: the in-memory set still drives this session.
            }
        }
        return set;
    }
}
