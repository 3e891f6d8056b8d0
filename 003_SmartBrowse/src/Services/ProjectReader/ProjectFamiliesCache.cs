/*
 * Plain data shapes for the persisted per-project cache. A root object holds a schema version and
 * a map of CachedProject entries. Each entry records a file write time, a length, a version string
 * and its families. Each family in turn lists its types by id and name, and none of these types
 * carries any logic.
 */
namespace SmartBrowse.Services.ProjectReader;

using System;
using System.Collections.Generic;
using SmartBrowse.Models.Enums;

/// <summary>Persistent per-project-file cache.</summary>
public sealed class ProjectFamiliesCache
{
    public int SchemaVersion { get; set; }

    /// <summary>
    /// Keys compare ordinally and ignore case, so two keys that differ only in letter case map to
    /// one entry.
    /// </summary>
    public Dictionary<string, CachedProject> Projects { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CachedProject
{
    public long LastWriteUtcTicks { get; set; }

    public long Length { get; set; }

    public string FileVersion { get; set; } = string.Empty;

    public List<CachedFamily> Families { get; set; } = new();
}

public sealed class CachedFamily
{
    public string Name { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public Discipline Discipline { get; set; } = Discipline.Generic;

    public long FamilyId { get; set; }

    public int TypeCount { get; set; }

    public bool HasConflict { get; set; }

    public string? PreviewPng { get; set; }

    public List<CachedType> Types { get; set; } = new();
}

public sealed class CachedType
{
    public long TypeId { get; set; }

    public string Name { get; set; } = string.Empty;
}
