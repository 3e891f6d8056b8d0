namespace SmartBrowse.Models.Cloud;

/// <summary>A comment on a cloud family; top-level comments hold their replies.</summary>
public sealed class CloudComment
{
    public string Id { get; set; } = string.Empty;
    /// <summary>Empty for a top-level comment.</summary>
    public string ParentId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string TestedRevitVersion { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool Deleted { get; set; }
    public int HelpfulCount { get; set; }
    public bool IFoundHelpful { get; set; }
    public bool IsMine { get; set; }
    public List<CloudComment> Replies { get; set; } = new();
}
