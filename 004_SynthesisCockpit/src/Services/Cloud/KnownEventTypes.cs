/*
 * Lists the event type names the front end recognises, in the order they are displayed.
 */
using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Types d&#x27;&#233;v&#233;nements connus du front, dans l&#x27;ordre d&#x27;affichage.
    /// </summary>
    internal static class KnownEventTypes
    {
        /// <summary>
        /// Entries are wire values compared exactly (ordinal, case-sensitive) elsewhere, for
        /// example syn_decision, geometry_changed and delete_requested in EventPayload, so spelling
        /// must match.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            "reservation_created", "geometry_changed", "identity_changed",
            "reference_refreshed", "syn_decision", "str_decision", "comment",
            "delete_requested", "modification_accepted", "new_acknowledged",
            "model_synced", "document_owner_set", "site_check_submitted",
            "request_created", "request_refused", "request_materialized",
            "file_uploaded", "file_deleted", "folder_deleted",
            "lot_added", "lot_updated", "lot_removed",
            "member_invited", "member_joined", "member_role_changed", "member_removed",
            "project_created", "project_updated", "project_archived",
            "project_unarchived", "project_cover_updated", "project_cover_removed"
        };
    }
}
