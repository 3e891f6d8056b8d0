/*
 * Holds the fields read from a licence token and works out how many trial days remain.
 * TrialDaysLeft reads Status, ExpiresAt and TrialEndsAt and compares them with the current UTC
 * clock.
 */
using System;
using System.Collections.Generic;

namespace Lordador.Licensing.Core
{
    public sealed class Entitlement
    {
        public string LicenseId { get; set; } = string.Empty;
        public Edition Edition { get; set; }
        public LicenseStatus Status { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public List<string> Modules { get; set; } = new List<string>();
        public TeamRole? Role { get; set; }
        public string OrganizationId { get; set; }
        public int? SeatsTotal { get; set; }
        public int? SeatsUsed { get; set; }
        public string MachineId { get; set; } = string.Empty;
        public string ProductSlug { get; set; } = string.Empty;
        public DateTimeOffset CachedAt { get; set; }
        public DateTimeOffset? TrialEndsAt { get; set; }
        public string UserId { get; set; }
    }

    public static class EntitlementExtensions
    {
        /// <summary>
        /// Days left in the trial (0 = last day / expired-pending), or -1 when this
        /// entitlement is not a trial (e.g. free or active paid licence).
        /// </summary>
        public static int TrialDaysLeft(this Entitlement e)
        {
            // A MaxValue expiry marks an entitlement that never expires, such as the Free floor,
            // so it reports -1 even when its status is Trial.
            if (e == null || e.Status != LicenseStatus.Trial || e.ExpiresAt == DateTimeOffset.MaxValue)
                return -1;
            // TrialEndsAt, when set, wins over the general expiry.
            DateTimeOffset end = e.TrialEndsAt ?? e.ExpiresAt;
            // Ceiling counts a partial day as a whole one: 1.2 days left gives 2 and 0.3 gives 1.
            // Once the end has passed, the negative result is clamped to 0.
            int days = (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays);
            return days < 0 ? 0 : days;
        }
    }
}
