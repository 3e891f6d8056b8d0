namespace SmartBrowse.Models.Cloud;

/// <summary>One image of a family's gallery. Fallback marks an image the server substituted.</summary>
public sealed class GalleryImage
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool Fallback { get; set; }
}
