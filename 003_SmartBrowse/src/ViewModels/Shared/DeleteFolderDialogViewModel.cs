using Lordador.UI.Helpers;

namespace SmartBrowse.ViewModels.Shared;

/// <summary>
/// ViewModel for the "delete folder" confirmation dialog — not a type-editing dialog,
/// so it carries the folder name and how many families it holds.
/// </summary>
public sealed class DeleteFolderDialogViewModel
{
    /// <summary>Name of the folder being deleted.</summary>
    public string FolderName { get; }

    /// <summary>How many library families are inside it.</summary>
    public int FamilyCount { get; }

    /// <summary>True when the folder holds families and the user must choose what happens to them.</summary>
    public bool HasFamilies => FamilyCount > 0;

    public string Heading => string.Format(
        LocalizationService.GetString("Lib_DeleteFolder_Heading"), FolderName);

    /// <summary>
    /// For example, 5 families give IntroMany formatted with {0} = 5, while 0 and 1 have their own
    /// fixed strings.
    /// </summary>
    public string Intro => FamilyCount switch
    {
        0 => LocalizationService.GetString("Lib_DeleteFolder_IntroEmpty"),
        1 => LocalizationService.GetString("Lib_DeleteFolder_IntroOne"),
        _ => string.Format(LocalizationService.GetString("Lib_DeleteFolder_IntroMany"), FamilyCount)
    };

    /// <summary>Confirm-button label — Delete when empty, Confirm when the user has a choice.</summary>
    public string ConfirmLabel => FamilyCount == 0
        ? LocalizationService.GetString("Action_Delete")
        : LocalizationService.GetString("Action_Confirm");

    /// <summary>
    /// The unnumbered label is used only for an empty folder, where the radio buttons are hidden
    /// anyway.
    /// </summary>
    public string DeleteOptionLabel => FamilyCount > 0
        ? string.Format(LocalizationService.GetString("Lib_DeleteFolder_DeleteFamiliesN"), FamilyCount)
        : LocalizationService.GetString("Lib_DeleteFolder_DeleteFamilies");

    public DeleteFolderDialogViewModel(string folderName, int familyCount)
    {
        FolderName = folderName ?? string.Empty;
        // Negative counts are clamped, so -3 becomes 0. The folder then reads as empty, with no
        // choice shown and a Delete label.
        FamilyCount = familyCount < 0 ? 0 : familyCount;
    }
}
