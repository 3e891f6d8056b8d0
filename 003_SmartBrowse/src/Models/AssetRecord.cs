/*
 * Holds one family file's data as a plain mutable record. Every string property starts empty
 * rather than null, Types starts as an empty list, and Preview and IndexedAt stay null until
 * something assigns them.
 */
using System.Windows.Media.Imaging;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Models;

/// <summary>
/// One family file of a library source, as the Asset Browser shows it.
/// </summary>
public sealed class AssetRecord
{
    public string Id { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string RelativeFolder { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// The initializer matters here: without it, default(Discipline) would be All, the filter value
    /// that matches everything.
    /// </summary>
    public Discipline Discipline { get; set; } = Discipline.Generic;
    public bool IsAnnotation { get; set; }
    public string RevitVersion { get; set; } = string.Empty;
    public string MinRevitVersion { get; set; } = string.Empty;
    public double FileSizeMb { get; set; }
    /// <summary>
    /// This is a non-nullable DateTime, so when it is unset it holds DateTime.MinValue, unlike the
    /// nullable IndexedAt.
    /// </summary>
    public DateTime LastModified { get; set; }
    public bool IsExtracted { get; set; }
    /// <summary>
    /// Readers see the list only through IReadOnlyList, but the setter can swap in a whole new
    /// list.
    /// </summary>
    public IReadOnlyList<FamilyTypeRecord> Types { get; set; } = new List<FamilyTypeRecord>();
    public bool IsFavorite { get; set; }
    public DateTime? IndexedAt { get; set; }
    public BitmapSource? Preview { get; set; }
}
