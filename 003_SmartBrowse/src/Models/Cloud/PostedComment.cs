using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// POST /comments and /comments/reply result: the created comment plus the actor(s) the server
/// resolved for it.
/// </summary>
public sealed class PostedComment
{
    /// <summary>
    /// Null when the response held no comment.
    /// </summary>
    public CloudComment? Comment { get; set; }
    /// <summary>
    /// Actor ids are matched by ordinal comparison, so case differences give separate keys.
    /// </summary>
    public Dictionary<string, ActorInfo> Actors { get; set; } =
        new Dictionary<string, ActorInfo>(System.StringComparer.Ordinal);
}
