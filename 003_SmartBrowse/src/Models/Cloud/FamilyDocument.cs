namespace SmartBrowse.Models.Cloud;

/// <summary>A document attached to a cloud family (datasheet, type catalogue…).</summary>
public sealed class FamilyDocument
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long? SizeBytes { get; set; }
    public string Url { get; set; } = string.Empty;
    public bool Fallback { get; set; }
}
