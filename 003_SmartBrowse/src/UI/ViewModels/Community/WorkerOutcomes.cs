/*
 * Three plain enums, each numbered from zero, so its first member is its default value.
 */
namespace SmartBrowse.UI.ViewModels.Community;

public enum CommListOrigin { None, Saved, SeeAll, Creators, Following, Profile }
public enum CommTab { All, ForYou, Popular, Recent, TopRated }
public enum ManageTab { All, Published, InReview, Rejected, Withdrawn }
