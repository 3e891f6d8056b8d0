using System;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// All checks are pure functions of the entitlement and the supplied now, so callers pick the
    /// clock.
    /// </summary>
    public sealed class EntitlementValidator
    {
        public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

        /// <summary>True if the entitlement is currently usable (active/trial/grace and not past the grace window).</summary>
        public bool IsValid(Entitlement e, DateTimeOffset now)
        {
            if (e == null) return false;
            switch (e.Status)
            {
                case LicenseStatus.Active:
                case LicenseStatus.Trial:
                case LicenseStatus.GracePeriod:
                    break;
                default:
                    return false;   // Suspended / Revoked / Expired → Free
            }
            // Paid tiers fall back to Free after the grace window; Free is permanent.
            if (e.Edition != Edition.Free && now > GraceDeadline(e.ExpiresAt)) return false;
            return true;
        }

        /// <summary>
        /// True when the subscription has lapsed (ExpiresAt passed) but we are still inside the
        /// 30 day grace window — so the UI can show the "essai/grâce terminé" banner
        /// before the entitlement falls back to Free at GraceDeadline.
        /// </summary>
        public bool IsInGrace(Entitlement e, DateTimeOffset now)
        {
            if (e == null || e.Edition == Edition.Free) return false;
            switch (e.Status)
            {
                case LicenseStatus.Active:
                case LicenseStatus.Trial:
                case LicenseStatus.GracePeriod:
                    break;
                default:
                    return false;
            }
            // At the exact moment of expiry this is still false; grace starts strictly after
            // ExpiresAt.
            return e.ExpiresAt < now && now <= GraceDeadline(e.ExpiresAt);
        }

        // Addition saturée : ExpiresAt peut valoir DateTimeOffset.MaxValue (TimeSpan.MaxValue
        // levait OverflowException à chaque use). now == GraceDeadline est toujours valide
        // (strictement après l'expiration) — MaxValue = pas de limite effective.
        private static DateTimeOffset GraceDeadline(DateTimeOffset expiresAt)
        {
            // Comparing against MaxValue minus the period avoids the ArgumentOutOfRangeException
            // that the addition throws past MaxValue.
            if (expiresAt > DateTimeOffset.MaxValue - GracePeriod) return DateTimeOffset.MaxValue;
            return expiresAt + GracePeriod;
        }

        public bool IsModuleEntitled(Entitlement e, string moduleSlug)
        {
            // Matching ignores case, so "Reports" and "reports" count as the same module.
            if (e?.Modules == null || string.IsNullOrEmpty(moduleSlug)) return false;
            foreach (var m in e.Modules)
                if (string.Equals(m, moduleSlug, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
