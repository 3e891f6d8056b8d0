namespace SmartBrowse.Models.Cloud;

/// <summary>Reply to like/unlike.</summary>
public sealed class LikeState
{
    public bool Liked { get; set; }
    public int LikesCount { get; set; }
}

/// <summary>Reply to marking a comment helpful.</summary>
public sealed class HelpfulState
{
    public bool Helpful { get; set; }
    public int HelpfulCount { get; set; }
}
