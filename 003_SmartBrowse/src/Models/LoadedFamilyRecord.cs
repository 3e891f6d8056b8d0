using System.Collections.Generic;
using System.Windows.Media.Imaging;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Models;

/// <summary>
/// A family loaded in the document. Wraps the Revit <c>Family</c> without importing the API.
/// </summary>
public sealed class LoadedFamilyRecord
{
    /// <summary>
    /// Identifier of the loaded family in the document, held as a plain long so this model stays
    /// free of the Revit API.
    /// </summary>
    public long FamilyId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Discipline Discipline { get; set; } = Discipline.Generic;

    /// <summary>File path on disk; empty when the family is embedded so its file cannot be resolved from the document.</summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to LoadedSameVersion, so a record that never had its status set reads as a normal
    /// load.
    /// </summary>
    public FamilyLoadStatus LoadStatus { get; set; } = FamilyLoadStatus.LoadedSameVersion;
    public int InstanceCount { get; set; }
    public int TypeCount { get; set; }
    public bool IsAnnotation { get; set; }
    public bool IsEditable { get; set; }
    public BitmapSource? Preview { get; set; }

    /// <summary>
    /// Never null by default; an empty list means no types were read rather than an unset value.
    /// </summary>
    public IReadOnlyList<FamilyTypeRecord> Types { get; set; } = new List<FamilyTypeRecord>();
}
