namespace Production.Models;

/// <summary>
/// Closed enum of BCF history event kinds.
/// </summary>
public enum BcfHistoryKind
{
    /// <summary>
    /// Created marks the first event of a topic; Imported marks topics that came in through the
    /// import path instead.
    /// </summary>
    Created,
    CommentAdded,
    StatusChanged,
    PriorityChanged,
    AssigneeChanged,
    DueDateChanged,
    ViewpointAdded,
    TitleChanged,
    DescriptionChanged,
    TopicTypeChanged,
    AttachmentAdded,
    Imported,
}
