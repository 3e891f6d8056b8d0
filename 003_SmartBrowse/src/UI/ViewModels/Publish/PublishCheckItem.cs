namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>One checklist line; warnings are informational and never block publishing.</summary>
public sealed class PublishCheckItem
{
    public bool IsOk { get; set; }

    /// <summary>True for the pending style.</summary>
    public bool IsWarning => !IsOk;

    public string Text { get; set; } = string.Empty;
}
