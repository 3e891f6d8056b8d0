/*
 * Enums for cloud download, contribution state and family and creator sorting; explicit values fix
 * each member's number regardless of declaration order.
 */
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

public enum AfterDownloadMode { Load = 0, Save = 1 }

public enum ContributionState { UploadInterrupted = 0, InitialPending = 1, UpdatePending = 2, InitialRejected = 3, UpdateRejected = 4, Withdrawn = 5, Published = 6 }

public enum FamilySort { Relevance = 0, Popular = 1, Recent = 2, TopRated = 3, Trending = 4, Updated = 5, Name = 6 }

public enum CreatorSort { Followers = 0, Recent = 1, Families = 2 }
