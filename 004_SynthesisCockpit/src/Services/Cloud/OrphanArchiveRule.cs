using System;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>R&#xE9;sultat d&#x27;une sonde de pr&#xE9;sence dans le document actif.</summary>
    public sealed class PresenceProbeResult
    {
        public ActiveDocPresence Presence;
        public string DocUniqueId;
        public string OwnerLot;
        public bool OwnerAllowsWrites;
    }

    /// <summary>
    /// Entr&#xE9;es de la r&#xE8;gle d&#x27;archivage d&#x27;une r&#xE9;servation orpheline : le mod&#xE8;le qui
    /// PORTE le lot de la ligne fait foi.
    /// </summary>
    public sealed class OrphanArchiveInput
    {
        public bool IsCloudProject;
        public long RowVersion;
        public bool RowIsDeleted;
        public string RowLot;
        public bool IsMember;
        public bool IsStr;
        public bool IsBe;
        public string MyLot;
        public bool OwnerAllowsWrites;
        public string OwnerLot;
        public ActiveDocPresence Presence;
    }

    public static class OrphanArchiveRule
    {
        /// <summary>
        /// Le lot propri&#xE9;taire du mod&#xE8;le actif
        /// d&#233;cide seul s&#x27;il repr&#233;sente le lot de la ligne.
        /// </summary>
        public static bool ActiveModelIsLotAuthority(string rowLot,
                                                     string activeOwnerLot)
        {
            // Both lots must be non-blank; two blank lots are not treated as a match.
            return !string.IsNullOrWhiteSpace(rowLot)
                && !string.IsNullOrWhiteSpace(activeOwnerLot)
                && string.Equals(rowLot.Trim(), activeOwnerLot.Trim(),
                                 StringComparison.OrdinalIgnoreCase);
        }

        public static bool MayArchiveOrphan(OrphanArchiveInput i)
        {
            if (i == null) return false;
            if (!i.IsCloudProject) return false;
            // A version of 0 or less means the row has never been saved on the server.
            if (i.RowVersion <= 0 || i.RowIsDeleted) return false;
            // STR members are never allowed to archive.
            if (!i.IsMember || i.IsStr) return false;
            if (!i.OwnerAllowsWrites) return false;
            if (!ActiveModelIsLotAuthority(i.RowLot, i.OwnerLot)) return false;
            // A BE member may archive only the rows of their own lot; other roles pass this check.
            if (i.IsBe && !string.Equals((i.MyLot ?? string.Empty).Trim(),
                                         (i.RowLot ?? string.Empty).Trim(),
                                         StringComparison.OrdinalIgnoreCase)) return false;
            // Archiving is allowed only when the probe says the element is absent; an unknown or
            // present state blocks it.
            return i.Presence == ActiveDocPresence.Absent;
        }
    }
}
