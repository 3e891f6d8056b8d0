using System;
namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Who may run the import, judged before any work starts. The server's check is the standard of record - an
/// insert policy on bcf_topic_statuses, bcf_priorities, bcf_topic_types and bcf_topics - so this is the
/// honest half: it keeps a member from holding a ready import and only meeting the refusal at the end.
/// </summary>
public static class ImportAccess {
    /// <summary>
    /// The refusal key for an organisation's role, or null when the role may run the import; pure CLR. Only admin
    /// and manager may import, and only into an organisation that may be written to.
    /// </summary>
    public static string? RefusalKey(string? role, bool orgWritable) {
        // A null role becomes empty and so fails the admin/manager test.
        string r = (role ?? "").Trim();
        if (!(string.Equals(r, "admin", StringComparison.OrdinalIgnoreCase)
              || string.Equals(r, "manager", StringComparison.OrdinalIgnoreCase)))
            return nameof(Production.Relay.Language.Import_NeedsRole);
        // Role is checked first, so a member without the role sees the role refusal even when the
        // organisation is also not writable.
        if (!orgWritable) return nameof(Production.Relay.Language.Import_OrgNotAllowed);
        return null;
    }
}
