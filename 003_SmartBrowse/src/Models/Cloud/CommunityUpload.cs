using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

//   StagedStart      — family/submission handoff into the
//                      "Submit to Community" flow.
//   CommunityPublishDetails — name/category/revit/tags/description/source.
//   DetailsPatch     — update-details request; Clear* flags distinguish
//                      "leave alone" (null) from "clear to null".

public sealed class StagedStart
{
    public string FamilyId { get; set; } = string.Empty;
    public string SubmissionId { get; set; } = string.Empty;
}

/// <summary>
/// Details sent when publishing a family. Name and RevitVersion default to empty strings; Category,
/// Description and SourceUrl stay null when not given.
/// </summary>
public sealed class CommunityPublishDetails
{
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string RevitVersion { get; set; } = string.Empty;
    public IReadOnlyList<string> Tags { get; set; } = System.Array.Empty<string>();
    public string? Description { get; set; }
    public string? SourceUrl { get; set; }
}

/// <summary>
/// Partial update. A null field means "leave alone"; to set a field to null, set its Clear flag
/// instead, since null alone cannot say "clear".
/// </summary>
public sealed class DetailsPatch
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool ClearDescription { get; set; }
    public string? Category { get; set; }
    public bool ClearCategory { get; set; }
    public string? SourceUrl { get; set; }
    public bool ClearSourceUrl { get; set; }
    /// <summary>
    /// Tags has no Clear flag: null leaves tags as they are, an empty list replaces them with none.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; set; }
}
