namespace SmartBrowse.Models.Cloud;

/// <summary>A presigned upload slot: the file id to confirm and the URL to PUT to.</summary>
public sealed class PresignedFile
{
    public string FileId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

/// <summary>One file declared to the server before its upload (kind "rfa", "thumb", "image" or "document").</summary>
public sealed class UploadFileSpec
{
    public string Kind { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long DeclaredBytes { get; set; }
    public string? ContentType { get; set; }
    public string? Label { get; set; }
    public string? DocKind { get; set; }
    public string? Title { get; set; }
    public string? Sha256 { get; set; }
}
