/*
 * Immutable request to load a family file, with automatic placement off by default and an optional
 * family name that may stay null.
 */
namespace SmartBrowse.Models;

public sealed class FamilyLoadRequest
{
    public string FilePath { get; }

    public bool AutoPlace { get; }

    public string? FamilyName { get; }

    public FamilyLoadRequest(string filePath, bool autoPlace = false, string? familyName = null)
    {
        FilePath = filePath;
        AutoPlace = autoPlace;
        FamilyName = familyName;
    }
}
