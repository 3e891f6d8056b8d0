namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

/// <summary>Which list a drill-down came from, so Back returns there (ftr-0322).</summary>
public enum MfgListOrigin { None, Following, Saved, SeeAll }

/// <summary>The sort tabs; sends the documented <c>tab</c> value (ftr-0314.7).</summary>
public enum MfgTab { All, ForYou, Popular, Recent, TopRated }

/// <summary>Which page of the window is showing (ftr-0331, ftr-0350). Profile is the page a
/// manufacturer's card opens (ftr-0433).</summary>
public enum MfgPage { Discover, Results, Manufacturers, Profile }

/// <summary>
/// Families comes first, so a default ProfileTab opens on families.
/// </summary>
public enum ProfileTab { Families, About }
