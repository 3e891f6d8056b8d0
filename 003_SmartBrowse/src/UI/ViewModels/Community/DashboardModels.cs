using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>Single selectable scope (institution or category) for the dashboard filter list.</summary>
public sealed partial class DashboardScopeItem : ObservableObject
{
    public string Id { get; }

    /// <summary>
    /// The generated Name property raises change notification, so renaming a scope updates the list
    /// without rebuilding it.
    /// </summary>
    [ObservableProperty]
    private string _name;

    /// <summary>
    /// The generated IsSelected property notifies the UI when the scope is toggled.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public DashboardScopeItem(string id, string name)
    {
        // Null id and name become empty strings, so bindings and comparisons never see null.
        Id = id ?? string.Empty;
        _name = name ?? string.Empty;
    }
}

/// <summary>
/// One creator-facing feedback entry: either a star review or an open comment.
/// </summary>
public sealed class DashboardFeedbackRow
{
    public string FamilyId { get; }

    public bool IsComment { get; }

    /// <summary>First line - stars (e.g. "★★★★☆") or a comment title.</summary>
    public string Headline { get; }

    /// <summary>Second line (optional): review text or the body of a comment.</summary>
    public string Detail { get; }

    /// <summary>Human-readable timestamp.</summary>
    public string TimeText { get; }

    /// <summary>
    /// Empty detail hides the second line; the constructor maps null to empty, so this never
    /// throws.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;

    public DashboardFeedbackRow(string familyId, bool isComment, string headline, string detail, string timeText)
    {
        FamilyId = familyId ?? string.Empty;
        IsComment = isComment;
        Headline = headline ?? string.Empty;
        Detail = detail ?? string.Empty;
        TimeText = timeText ?? string.Empty;
    }
}
