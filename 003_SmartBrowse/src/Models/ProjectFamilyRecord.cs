using System.Collections.Generic;
using System.Windows.Media.Imaging;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Models;

/// <summary>
/// A family found loaded in an open source project. A source project embeds complete family
/// docs and extracts to disk, so a project-sourced type can be opened like a library one.
/// </summary>
public sealed class ProjectFamilyRecord
{
    public long FamilyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Discipline Discipline { get; set; } = Discipline.Generic;

    /// <summary>Extracted RFA on disk (empty until resolved); a row with no file stays list-only.</summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// TypeCount is set on its own, separately from Types, so the two can disagree.
    /// </summary>
    public int TypeCount { get; set; }
    public BitmapSource? Preview { get; set; }
    public IReadOnlyList<FamilyTypeRecord> Types { get; set; } = new List<FamilyTypeRecord>();

    /// <summary>A library family shares this name.</summary>
    public bool HasConflict { get; set; }
}
