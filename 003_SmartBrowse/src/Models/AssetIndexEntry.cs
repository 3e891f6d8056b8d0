/*
 * Mutable record of one library file in the asset index, pairing file-system facts such as size in
 * megabytes and modification ticks with content facts such as category, discipline and type names;
 * strings default to empty, discipline to Generic.
 */
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Models;

public sealed class AssetIndexEntry
{
    public string FilePath { get; set; } = string.Empty;
    public string RelativeFolder { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Discipline Discipline { get; set; } = Discipline.Generic;
    public bool IsAnnotation { get; set; }
    public string RevitVersion { get; set; } = string.Empty;
    public List<string> TypeNames { get; set; } = new();
    public double FileSizeMb { get; set; }
    public long LastModifiedTicks { get; set; }
    public bool IsExtracted { get; set; }
}
