namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>One file in the "other files" list of the publish dialog.</summary>
public sealed class PublishDocumentItem
{
    public string LocalPath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long Length { get; set; }

    /// <summary>
    /// Example: 0 bytes shows "1 KB" because the KB branch never goes below 1.
    /// </summary>
    public string SizeText => PublishFormat.Size(Length);
}
