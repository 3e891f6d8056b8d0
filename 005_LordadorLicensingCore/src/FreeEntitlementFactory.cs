using System;
using System.Collections.Generic;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Nothing here is read from disk or the portal, so the floor is always available.
    /// </summary>
    public static class FreeEntitlementFactory
    {
        /// <summary>
        /// The Free floor: no valid license (missing/expired/tampered token).
        /// Free is permanent and never expires, so <see cref="Entitlement.ExpiresAt"/>
        /// is <see cref="DateTimeOffset.MaxValue"/>.
        /// </summary>
        public static Entitlement CreateFloor(
            string productSlug,
            string machineId,
            IReadOnlyList<string> freeModuleSlugs)
        {
            // "FREE-LOCAL" is the sentinel LicenseActivationService checks to skip portal
            // revalidation.
            return new Entitlement
            {
                LicenseId = "FREE-LOCAL",
                Edition = Edition.Free,
                ProductSlug = productSlug ?? string.Empty,
                Status = LicenseStatus.Active,
                ExpiresAt = DateTimeOffset.MaxValue,   // infinite — not a weak UnixTimeSeconds value
                Modules = freeModuleSlugs != null
                    ? new List<string>(freeModuleSlugs)
                    : new List<string>(),
                Role = null,
                OrganizationId = null,
                SeatsTotal = null,
                SeatsUsed = null,
                MachineId = machineId ?? string.Empty,
                CachedAt = DateTimeOffset.UtcNow
            };
        }
    }
}
