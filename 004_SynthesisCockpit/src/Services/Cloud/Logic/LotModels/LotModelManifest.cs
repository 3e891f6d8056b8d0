using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    public sealed class ManifestEntry
    {
        public string ModelId { get; set; }       // stable — renames/moves don't orphan entries
        public string LotCode { get; set; }       // redundant, inspectable
        public string ModelName { get; set; }
        public string VersionId { get; set; }     // what the bytes correspond to
        public int VersionNo { get; set; }
        public string RelativePath { get; set; }  // relative to the models folder
        public long SizeBytes { get; set; }
        public DateTime DownloadedAtUtc { get; set; }
    }

    /// <summary>Pure-logic manifest of downloaded model versions. Atomic-rename persistence; a corrupt
    /// file degrades to empty and is reported via WasCorrupt so the UI can say it (never hidden).</summary>
    public sealed class ModelsManifest
    {
        /// <summary>
        /// The on-disk name is shared by Load and SaveAtomic; changing it orphans existing
        /// manifests.
        /// </summary>
        public const string FileName = "lordador-models.json";
        private readonly List<ManifestEntry> _entries = new List<ManifestEntry>();
        public IReadOnlyList<ManifestEntry> Entries => _entries;
        public bool WasCorrupt { get; private set; }

        /// <summary>Never throws — garbage in = empty manifest + WasCorrupt = true.</summary>
        public static ModelsManifest Parse(string json)
        {
            var m = new ModelsManifest();
            if (string.IsNullOrWhiteSpace(json)) return m;
            try
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ManifestEntry>>(json);
                // A literal JSON null is treated as corrupt, unlike an empty or whitespace file,
                // which is simply an empty manifest.
                if (parsed == null) { m.WasCorrupt = true; return m; }
                // Null entries and entries without a ModelId are dropped silently, since Find and
                // Upsert key on ModelId.
                m._entries.AddRange(parsed.Where(e => e != null && !string.IsNullOrEmpty(e.ModelId)));
            }
            catch (Exception)
            {
                // Partially parsed state is discarded so a corrupt file never yields a half-filled
                // manifest.
                m._entries.Clear();
                m.WasCorrupt = true;
            }
            return m;
        }

        public string Serialize() =>
            Newtonsoft.Json.JsonConvert.SerializeObject(_entries, Newtonsoft.Json.Formatting.Indented);

        public ManifestEntry Find(string modelId) =>
            _entries.FirstOrDefault(e => string.Equals(e.ModelId, modelId, StringComparison.Ordinal));

        public void Upsert(ManifestEntry e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            // Keys compare ordinally and case-sensitively; one entry per ModelId is kept by
            // replacing in place, which also preserves order.
            var i = _entries.FindIndex(x => string.Equals(x.ModelId, e.ModelId, StringComparison.Ordinal));
            if (i >= 0) _entries[i] = e; else _entries.Add(e);
        }

        public static ModelsManifest Load(string folder)
        {
            try
            {
                var path = Path.Combine(folder, FileName);
                return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new ModelsManifest();
            }
            catch (Exception) { return new ModelsManifest { WasCorrupt = true }; }
        }

        /// <summary>Atomic: write .tmp then replace — a crash never leaves a half-file (which would read as corrupt).</summary>
        public void SaveAtomic(string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, FileName);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Serialize(), new UTF8Encoding(false));
            // File.Replace needs an existing target; the first save moves the temp file into place
            // instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
