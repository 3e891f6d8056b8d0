/*
 * Lists the names of archive elements and attributes that are read past and not stored, grouped by
 * where they occur: markup, topic, comment, viewpoint and camera. The three string constants name
 * single items of the same kind.
 */
namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Names of archive content that is read past and not stored.
/// </summary>
public static class BcfUnstored
{
    public const string ViewSetupHints = "ViewSetupHints";
    public const string ReferenceComponent = "Component (reference)";
    public const string ViewpointIndex = "Viewpoint Index";

    /// <summary>
    /// Arrays are readonly fields, but their elements can still be changed by any caller.
    /// </summary>
    public static readonly string[] MarkupElements = { "Header" };

    public static readonly string[] TopicElements =
    {
        "ReferenceLink", "ReferenceLinks", "Index", "Labels", "Stage", "BimSnippet",
        "DocumentReference", "DocumentReferences", "RelatedTopic", "RelatedTopics",
    };

    public static readonly string[] TopicAttributes = { "ServerAssignedId" };
    public static readonly string[] CommentElements = { "ReplyToComment" };
    public static readonly string[] ViewpointElements = { "Lines", "Bitmaps" };
    public static readonly string[] CameraElements = { "AspectRatio" };
}
