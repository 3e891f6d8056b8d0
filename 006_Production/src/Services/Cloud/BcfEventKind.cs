namespace Production.Services.Cloud;

/// <summary>The stored <c>sqm_bcf_event.kind</c>, parsed by <see cref="BcfEventKinds"/>.</summary>
public enum BcfEventKind
{
    Unknown, Created, Imported, StatusChanged, PriorityChanged, Assigned, Unassigned,
    DueChanged, DueCleared, TitleChanged, DescriptionChanged, TopicTypeChanged,
    CommentAdded, ViewpointAdded, AttachmentAdded,
}

/// <summary>Why a backend read failed.</summary>
public enum SupabaseReadExceptionKind { Offline, Forbidden, NotFound, Failed }
