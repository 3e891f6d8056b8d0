namespace Production.UI.ViewModels.Bcf;

/// <summary>The three pieces the BCF module's breadcrumb is composed from.</summary>
public sealed class BcfBreadcrumbContext
{
    /// <summary>
    /// Shared instance with all three parts empty; init-only properties keep it from being changed.
    /// </summary>
    public static readonly BcfBreadcrumbContext Empty = new();

    public string OrgName    { get; init; } = string.Empty;
    public string ProjectRoot { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
}

/// <summary>One breadcrumb segment and its separator glyph.</summary>
public sealed class BreadcrumbSegment
{
    public string Text      { get; init; } = string.Empty;
    public string Separator { get; init; } = string.Empty;
    /// <summary>
    /// Set for segments to be shown in a monospaced face.
    /// </summary>
    public bool   IsMono    { get; init; }
}
