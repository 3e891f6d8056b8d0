using System.Collections.Generic;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Dialog;

/// <summary>
/// Modal dialogs of the browsers (rename, confirmations, pickers, purge, duplicates).
/// </summary>
public interface IDialogService
{
    /// <summary>A family name found at more than one path.</summary>
    public sealed record DuplicateGroupInfo(string Name, IReadOnlyList<string> Paths);

    /// <summary>Returns the new name, trimmed, or null when cancelled.</summary>
    string? ShowRenameDialog(string currentName, IEnumerable<string> siblingNames);

    bool ShowDeleteConfirmation(string typeName);

    bool ShowConfirm(string title, string message);

    FolderDeleteChoice ShowFolderDelete(string folderName, int familyCount);

    void ShowError(string title, string message);

    void ShowInfo(string title, string message);

    /// <summary>Returns the ids of the families to purge, or null when cancelled.</summary>
    IReadOnlyList<long>? ShowPurgeDialog(IReadOnlyList<LoadedFamilyRecord> families);

    void ShowDuplicates(IReadOnlyList<DuplicateGroupInfo> groups);

    string? ShowFolderPicker(string title);

    string? ShowOpenFilePicker(string title, string filter);

    string? ShowSaveFilePath(string suggestedName, string filter, string defaultExt);
}

/// <summary>What to do with the families of a folder being deleted.</summary>
public enum FolderDeleteChoice
{
    Cancel,
    DeleteFamilies,
    MoveFamilies
}
