using System.Globalization;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One notification feed row. Reply rows phrase with the actor ("X a
/// répondu à votre commentaire" / "sur &lt;family&gt;"); new-families rows
/// phrase with the creator's name and the family count.
/// </summary>
public sealed class NotificationRowViewModel
{
    public NotificationRowViewModel(CloudNotification model)
    {
        Model = model ?? new CloudNotification();
    }

    public CloudNotification Model { get; }

    public bool IsReply => Model.IsReply;

    // Creator-side moderation notification.
    public bool IsModeration => Model.IsModeration;

    // Creator-side notification about a family.
    public bool IsCreatorFamily => Model.IsCreatorFamily;

    /// <summary>The actor name (reply) or the element name (new families).</summary>
    public string Title
    {
        get
        {
            // The creator-family check comes first: it wins over moderation and reply flags if
            // several are set.
            if (IsCreatorFamily)
            {
                if (!string.IsNullOrWhiteSpace(Model.ActorName)) return Model.ActorName;
                string handle = CreatorDirectory.HandleText(Model.CreatorHandle);
                // "?" keeps Initials and the title non-empty when neither name nor handle exists.
                return handle.Length > 0 ? handle : "?";
            }
            if (IsModeration)
                return string.IsNullOrWhiteSpace(Model.FamilyName) ? "?" : Model.FamilyName;
            // Neither reply nor moderation: a new-families row titled by the manufacturer.
            if (!IsReply) return string.IsNullOrWhiteSpace(Model.ManufacturerName) ? "?" : Model.ManufacturerName;
            return string.IsNullOrWhiteSpace(Model.ActorName) ? "?" : Model.ActorName;
        }
    }

    /// <summary>
    /// Reply: "sur &lt;family&gt;", or bare "a répondu à votre commentaire" on
    /// a deleted family. New families: the headline hanging off the
    /// element's name.
    /// </summary>
    public string Text
    {
        get
        {
            if (IsCreatorFamily)
            {
                return string.IsNullOrWhiteSpace(Model.FamilyName)
                    ? CloudText.L("Comm_Notif_CreatorFamilyNoName")
                    : CloudText.LF("Comm_Notif_CreatorFamily", Model.FamilyName);
            }
            if (IsModeration)
            {
                string familyName = string.IsNullOrWhiteSpace(Model.FamilyName) ? "?" : Model.FamilyName;
                switch (Model.Kind)
                {
                    case "submission_approved":
                        return CloudText.LF("Comm_Notif_Approved", familyName);
                    case "update_approved":
                        return CloudText.LF("Comm_Notif_UpdateApproved", familyName);
                    case "submission_rejected":
                        string reason = CloudText.L(RejectionReasons.KeyFor(Model.ReasonCode));
                        return CloudText.LF("Comm_Notif_Rejected", familyName, reason);
                    // Unknown moderation kinds render an empty line rather than a wrong sentence.
                    default:
                        return string.Empty;
                }
            }
            if (IsReply)
                return string.IsNullOrWhiteSpace(Model.FamilyName)
                    ? CloudText.L("MfgW_NotifReplied")
                    : CloudText.LF("MfgW_NotifRepliedOn", Model.FamilyName);
            // A named family with count 0 or 1 reads as a single new family; otherwise the count
            // sentence is used, even when the name is blank.
            if (!string.IsNullOrWhiteSpace(Model.FamilyName) && Model.Count <= 1)
                return CloudText.LF("MfgW_NotifNewFamily", Model.FamilyName);
            // Formatted with the UI culture so the count follows the display language.
            return string.Format(CultureInfo.CurrentUICulture,
                CloudText.L("Notif_NewFamilies"), Model.Count);
        }
    }

    public string Initials => CloudText.Initials(Title);

    public string TimeText => CloudText.Ago(Model.CreatedAt);
}
