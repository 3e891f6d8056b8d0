/*
 * Immutable request to copy a family, named by numeric id inside a source project file, with
 * optional placement that defaults off.
 */
namespace SmartBrowse.Models;

public sealed class CopyFamilyFromProjectRequest
{
    public long FamilyId { get; }

    public string SourceRvtPath { get; }

    public bool AutoPlace { get; }

    public CopyFamilyFromProjectRequest(long familyId, string sourceRvtPath, bool autoPlace = false)
    {
        FamilyId = familyId;
        SourceRvtPath = sourceRvtPath;
        AutoPlace = autoPlace;
    }
}
