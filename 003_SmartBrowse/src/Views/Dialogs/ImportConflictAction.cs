namespace SmartBrowse.Views.Dialogs;

/// <summary>The user's choice in the import-conflict dialog.</summary>
public enum ImportConflictAction
{
    /// <summary>Replace the existing entry with the import.</summary>
    Replace,
    /// <summary>Import under a new name, keeping both.</summary>
    KeepBoth,
    /// <summary>Leave this one out; handle the rest of the batch.</summary>
    Skip,
    /// <summary>Stop the whole import here.</summary>
    Abort,
}
