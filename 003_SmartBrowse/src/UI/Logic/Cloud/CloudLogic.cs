using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Explicit values keep the numbers stable wherever they are stored or compared.
/// </summary>
public enum AccountBlockKind { Team = 0, Projects = 1, NoAccess = 2 }

public enum AfterDownloadMode { Load = 0, Save = 1 }

public enum AgoUnit { Now = 0, Minutes = 1, Hours = 2, Days = 3, Weeks = 4, Date = 5 }

public enum CancelSubmissionOutcome { DeletesFamily = 0, RevertsToRejected = 1, KeepsLiveVersion = 2 }

/// <summary>
/// Lifecycle of a contribution, from an interrupted upload to published.
/// </summary>
public enum ContributionState { UploadInterrupted = 0, InitialPending = 1, UpdatePending = 2, InitialRejected = 3, UpdateRejected = 4, Withdrawn = 5, Published = 6 }

public enum FamilySort { Relevance = 0, Popular = 1, Recent = 2, TopRated = 3, Trending = 4, Updated = 5, Name = 6 }

public enum CreatorSort { Followers = 0, Recent = 1, Families = 2 }
