namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>Which tab of the open detail is showing (ftr-0344).</summary>
public enum DetailTab { Overview, Comments, Versions }
