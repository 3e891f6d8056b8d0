using System.Windows;
using Lordador.UI.Controls;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// Modal confirmation shown before withdrawing a family from moderation or dismissing a rejected one.
/// The wording depends on the outcome: a submission that is discarded, one that reverts, or a withdrawn
/// update that keeps the live version.
/// </summary>
public static class CancelSubmissionConfirmation
{
    public static bool Ask(CommunityContribution? contribution, string? familyName)
    {
        // The explicit family name wins over the contribution's; with neither, the message shows
        // an empty name.
        string name = familyName ?? contribution?.Name ?? string.Empty;
        string body, title, confirm;
        // Any outcome other than the two named cases, including a null contribution, uses the
        // revert wording.
        switch (CancelSubmissionWording.Resolve(contribution))
        {
            case CancelSubmissionOutcome.DeletesFamily:
                body = CloudText.LF("Comm_Manage_Confirm_CancelSubmissionBodyDelete", name);
                title = CloudText.L("Comm_Manage_Confirm_CancelSubmissionTitle");
                confirm = CloudText.L("Comm_Manage_Action_CancelSubmission");
                break;
            case CancelSubmissionOutcome.KeepsLiveVersion:
                body = CloudText.L("Comm_Manage_Confirm_CancelUpdateBody");
                title = CloudText.L("Comm_Manage_Confirm_CancelUpdateTitle");
                confirm = CloudText.L("Comm_Manage_Action_CancelUpdate");
                break;
            default:
                body = CloudText.LF("Comm_Manage_Confirm_CancelSubmissionBodyRevert", name);
                title = CloudText.L("Comm_Manage_Confirm_CancelSubmissionTitle");
                confirm = CloudText.L("Comm_Manage_Action_CancelSubmission");
                break;
        }

        // No is the default button, so pressing Enter does not withdraw the submission; returns
        // true only when the user confirms.
        return MessageDialog.ConfirmDefaultNo(
            body,
            title,
            confirm,
            CloudText.L("Dialog_No"),
            MessageSeverity.Warning,
            null);
    }
}
