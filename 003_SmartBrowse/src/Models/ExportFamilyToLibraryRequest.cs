/*
 * Immutable request to export a family, named by numeric id inside a source project file, into a
 * destination folder; all values are fixed at construction.
 */
namespace SmartBrowse.Models;

public sealed class ExportFamilyToLibraryRequest
{
    public long FamilyId { get; }

    public string SourceRvtPath { get; }

    public string DestinationFolder { get; }

    public ExportFamilyToLibraryRequest(long familyId, string sourceRvtPath, string destinationFolder)
    {
        FamilyId = familyId;
        SourceRvtPath = sourceRvtPath;
        DestinationFolder = destinationFolder;
    }
}
