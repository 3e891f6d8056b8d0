namespace Production.Models;

public enum BcfTopicStatus { Open, InProgress, Solved, Closed }

public enum BcfPriority { Critical, Major, Normal, Minor }

public enum BcfOrigin { Revit, Autocad, Navisworks, Import, Web }

public enum BcfSessionStatus { Active, Archived }

public enum ProductionNotificationKind
{
    Other, AssignedToYou, CommentAdded, CommentReplied, Mentioned, Reminder,
    StatusChanged, TopicCreated, TopicResolved, ViewpointAdded,
}

/// <summary>Where a check-in shot came from: the active Revit view or a file.</summary>
public enum CheckInShotKind { View, File }

/// <summary>The topic list filter of a BCF session.</summary>
public enum TopicFilter { All, Open, InProgress, Solved }

/// <summary>The project tree filter.</summary>
public enum ProjectFilter { All, WithBcf, Mine }

/// <summary>The sections of the Production window, in rail order.</summary>
public enum ProductionSection { Projects, Bcf, Analytics, Settings }

/// <summary>
/// What the add-in knows about the Revit session it runs in. Set by the module at start-up and
/// kept current on view and document events.
/// </summary>
public static class RevitHostContext
{
    public static string VersionNumber { get; set; } = string.Empty;
    public static string VersionName { get; set; } = string.Empty;
    public static bool HasActiveDocument { get; set; }
    public static string ActiveDocumentName { get; set; } = string.Empty;
}
