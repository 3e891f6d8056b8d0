namespace SmartBrowse.Models;

/// <summary>UI <c>-&gt;</c> service request to open a source project and enumerate its families.</summary>
public sealed class OpenSourceProjectRequest
{
    /// <summary>
    /// Stored exactly as given; the constructor does no null or existence check.
    /// </summary>
    public string FilePath { get; }

    public OpenSourceProjectRequest(string filePath)
    {
        FilePath = filePath;
    }
}
