namespace SmartBrowse.ViewModels.Shared;

/// <summary>Action chosen for a replacement family whose target name is already taken.</summary>
public enum ImportConflictAction
{
    /// <summary>Load as usual, replacing the existing family.</summary>
    Replace,

    /// <summary>Keep the existing family and load this one alongside it.</summary>
    KeepBoth,

    /// <summary>Skip this family; leave the existing one untouched.</summary>
    Skip,

    /// <summary>Cancel the whole import.</summary>
    Abort
}
