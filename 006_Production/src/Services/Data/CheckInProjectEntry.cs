using Production.Models;

namespace Production.Services.Data;

/// <summary>One selectable project of the check-in picker; a child carries its parent's name.</summary>
public sealed class CheckInProjectEntry
{
    public CheckInProjectEntry(SqmProject project, string? parentName)
    {
        Project = project;
        ParentName = parentName;
    }

    public SqmProject Project { get; }
    public string? ParentName { get; }
    public string Code => Project.RefCode ?? string.Empty;
    public string ShortName => Project.Name ?? string.Empty;
    /// <summary>The name as the list shows it: a child reads "Parent › Child".</summary>
    public string Label => ParentName == null ? ShortName : ParentName + " › " + ShortName;
}
