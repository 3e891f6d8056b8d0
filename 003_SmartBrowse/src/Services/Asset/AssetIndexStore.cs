/*
 * Persists asset index entries as one indented JSON file per source id in a per-user roaming
 * application-data folder. Load, Save and Delete work on a single source's file through PathFor,
 * while ComputeSizeBytes and ClearAll sweep every *.json file directly inside that folder. Each
 * method catches and logs its own exceptions, so callers get an empty list, zero or a no-op
 * instead of an error.
 */
using System;
using System.IO;
using SmartBrowse.Helpers;
using System.Collections.Generic;
using Newtonsoft.Json;
using SmartBrowse.Models;
using Serilog;

namespace SmartBrowse.Services.Asset
{
    /// <summary>
    /// Asset-scope index entries, one JSON file per source folder (Roaming\Lordador\SmartBrowse\index).
    /// Local, per user.
    /// </summary>
    public sealed class AssetIndexStore
    {
        private readonly string _dir;

        public AssetIndexStore()
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lordador", "SmartBrowse", "index");
        }

        /// <summary>
        /// The source id is used verbatim as the file name.
        /// </summary>
        private string PathFor(string sourceId) => Path.Combine(_dir, sourceId + ".json");

        public IReadOnlyList<AssetIndexEntry> Load(string sourceId)
        {
            try
            {
                var path = PathFor(sourceId);
                if (!File.Exists(path)) return new List<AssetIndexEntry>();
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty list, so every path out of Load returns a non-null list.
                return JsonConvert.DeserializeObject<List<AssetIndexEntry>>(File.ReadAllText(path))
                       ?? new List<AssetIndexEntry>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AssetIndexStore: load failed for {Source}", sourceId);
                return new List<AssetIndexEntry>();
            }
        }

        public void Save(string sourceId, IReadOnlyList<AssetIndexEntry> entries)
        {
            try
            {
                // Fully qualified because the class's own Directory property hides
                // System.IO.Directory here; creating the folder first lets a save succeed on a
                // fresh profile.
                System.IO.Directory.CreateDirectory(_dir);
                File.WriteAllText(PathFor(sourceId), JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AssetIndexStore: save failed for {Source}", sourceId);
            }
        }

        public void Delete(string sourceId)
        {
            try
            {
                var path = PathFor(sourceId);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AssetIndexStore: delete failed for {Source}", sourceId);
            }
        }

        /// <summary>Path of the index folder.</summary>
        public string Directory => _dir;

        /// <summary>Combined size of all index JSON files on disk, in bytes (0 if none yet).</summary>
        public long ComputeSizeBytes()
        {
            try
            {
                // A missing folder means nothing has been saved yet, so the size is 0.
                if (!System.IO.Directory.Exists(_dir)) return 0;
                long total = 0;
                foreach (var path in System.IO.Directory.EnumerateFiles(_dir, "*.json"))
                {
                    // A per-file catch skips a file that vanishes or cannot be read between
                    // enumeration and FileInfo, instead of zeroing the whole total; for example,
                    // files of 1200 and 800 bytes give 2000.
                    try { total += new FileInfo(path).Length; } catch { /* locked/vanished - skip */ }
                }
                return total;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AssetIndexStore: size failed");
                return 0;
            }
        }

        /// <summary>Delete every index file (all sources).</summary>
        public void ClearAll()
        {
            try
            {
                if (!System.IO.Directory.Exists(_dir)) return;
                foreach (var path in System.IO.Directory.EnumerateFiles(_dir, "*.json"))
                {
                    // Each failed delete is logged, and the loop continues with the remaining
                    // files.
                    try { File.Delete(path); }
                    catch (Exception ex) { Log.Warning(ex, "AssetIndexStore: delete {File}", path); }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AssetIndexStore: clear-all failed");
            }
        }
    }
}
