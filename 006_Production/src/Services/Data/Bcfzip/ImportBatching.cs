using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Models;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Unit sizes and the rules that cut rows into requests: 25 topic and viewpoint rows, 100 comment rows, and at
/// most 1 MB a request. Pure CLR.
/// </summary>
public static class ImportBatching {
    public const int TopicsPerUnit = 25;
    public const int TopicRowsPerRequest = 25;
    public const int ViewpointRowsPerRequest = 25;
    public const int CommentRowsPerRequest = 100;
    public const int MaxRequestBytes = 1_048_576;
    /// <summary>
    /// The "[" and "]" of a JSON array, counted once per request.
    /// </summary>
    private const int Brackets = 2;
    /// <summary>
    /// The separator between two elements.
    /// </summary>
    private const int Comma = 1;
    /// <summary>
    /// Items cut into units of at most size, in order; pure CLR.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Units<T>(IReadOnlyList<T> items, int size) {
        // A zero size would never advance the loop.
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        var units = new List<IReadOnlyList<T>>();
        for (int start = 0; start < items.Count; start += size) {
            int count = Math.Min(size, items.Count - start);
            var slice = new List<T>(count);
            for (int n = 0; n < count; n++) slice.Add(items[start + n]);
            units.Add(slice);
        }
        return units;
    }
    /// <summary>
    /// The row's property names as one comparable token; order-insensitive, exact about the set.
    /// </summary>
    public static string KeySetOf(JObject row) =>
        string.Join(",", row.Properties().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
    /// <summary>
    /// What the row adds to a batch it rides alone in: its own serialised length and the array's brackets.
    /// </summary>
    public static int BytesAlone(JObject row) => RowBytes(row) + Brackets;
    /// <summary>
    /// Whether the row can ride a batch of its own at all.
    /// </summary>
    public static bool FitsAlone(JObject row, int maxBytes) => BytesAlone(row) <= maxBytes;
    /// <summary>
    /// Chunk rows into arrays the server will take whole, in caller row order. Every element of an array carries
    /// the same set of property names, so a change of key set starts a new array, as does reaching maxRows or a
    /// serialised total, brackets and separators included, over maxBytes. A row too large to fit even alone gets
    /// an array of its own, size unchanged.
    /// </summary>
    public static IReadOnlyList<JArray> Runs(
        IReadOnlyList<JObject> rows, int maxRows, int maxBytes) {
        var runs = new List<JArray>();
        JArray? open = null;
        string? openKeys = null;
        // Long, so summing many int row lengths cannot overflow before the limit check.
        long openBytes = 0;
        foreach (var row in rows) {
            int rowBytes = RowBytes(row);
            string keys = KeySetOf(row);
            // Count > 0 keeps a first oversized row from closing an empty array: it still lands
            // alone. E.g. max 100 bytes, a 150-byte row gets its own 152-byte array.
            if (open is not null && open.Count > 0
                && (!string.Equals(keys, openKeys, StringComparison.Ordinal)
                    || open.Count >= maxRows || openBytes + Comma + rowBytes > maxBytes)) {
                runs.Add(open);
                open = null;
            }
            if (open is null) { open = new JArray(); openKeys = keys; openBytes = Brackets; }
            else { openBytes += Comma; }            // the separator this element costs from the second one on
            open.Add(row);
            openBytes += rowBytes;
        }
        // Nothing is added for empty input, so zero rows give zero requests.
        if (open is not null && open.Count > 0) runs.Add(open);
        return runs;
    }
    // The one definition of a row's serialised length.
    private static int RowBytes(JObject row) => Encoding.UTF8.GetByteCount(row.ToString(Formatting.None));
}
/// <summary>
/// The organisation's statuses, priorities and types, taken once before the import runs and passed back by the caller.
/// </summary>
public sealed class ImportCatalogue {
    public IReadOnlyList<BcfStatusDefinition> Statuses { get; init; } = new List<BcfStatusDefinition>();
    public IReadOnlyList<BcfPriorityDefinition> Priorities { get; init; } = new List<BcfPriorityDefinition>();
    public IReadOnlyList<string> Types { get; init; } = new List<string>();
    /// <summary>The status a topic opens with: the key the Open status maps to.</summary>
    public string? FirstOpenStatusKey => BcfStatusMapping.ToKey(BcfTopicStatus.Open, Statuses);
    /// <summary>The category a status key belongs to, or null for an unknown key.</summary>
    public string? CategoryOf(string? statusKey) =>
        statusKey is null ? null : Statuses.FirstOrDefault(s => s is not null && string.Equals(s.Key, statusKey, StringComparison.Ordinal))?.Category;
    /// <summary>The rank a priority key carries, or null for an unknown key.</summary>
    public int? RankOf(string? priorityKey) =>
        priorityKey is null ? null
        : Priorities.FirstOrDefault(x => x is not null && string.Equals(x.Key, priorityKey, StringComparison.Ordinal))?.Rank;
    // The admin-chosen display label of the key, so a summary and a field report name what an admin calls it; the key itself when no label is set.
    public string StatusLabelOf(string? key) {
        if (key is null) return "";
        var k = Statuses.FirstOrDefault(x => x is not null && string.Equals(x.Key, key, StringComparison.Ordinal));
        // An empty label falls back to the key, so a summary never shows a blank name.
        return string.IsNullOrEmpty(k?.Label) ? key : k!.Label;
    }
    public string PriorityLabelOf(string? key) {
        if (key is null) return "";
        var k = Priorities.FirstOrDefault(x => x is not null && string.Equals(x.Key, key, StringComparison.Ordinal));
        return string.IsNullOrEmpty(k?.Label) ? key : k!.Label;
    }
}
