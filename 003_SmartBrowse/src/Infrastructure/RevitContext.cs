namespace SmartBrowse.Infrastructure;

/// <summary>
/// Snapshot of the host Revit session; never exposes the raw UIApplication.
/// </summary>
public static class RevitContext
{
    /// <summary>
    /// Plain static setters; values stay empty until something sets them.
    /// </summary>
    public static string VersionName { get; set; } = string.Empty;
    public static string VersionNumber { get; set; } = string.Empty;
    public static string LanguageName { get; set; } = string.Empty;
    public static string ActiveDocumentName { get; set; } = string.Empty;
    public static bool HasActiveDocument { get; set; }
}
