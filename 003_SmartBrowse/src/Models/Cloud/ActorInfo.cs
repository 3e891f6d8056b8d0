namespace SmartBrowse.Models.Cloud;

/// <summary>Display info of a user who wrote a comment.</summary>
public sealed class ActorInfo
{
    public string Name { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
}
