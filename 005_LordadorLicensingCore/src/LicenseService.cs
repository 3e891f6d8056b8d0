using System;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Resolves and serves the process-wide active license (connected-mode entitlement).
    /// Reads the cached signed token from the protected store,
    /// verifies it with the embedded public key, and exposes it as the single source of truth.
    /// Falls back to the Free floor when verification fails or no token is cached.
    /// </summary>
    public sealed class LicenseService : ILicenseService
    {
        private readonly SecureEntitlementStore _store;
        private readonly EntitlementValidator _validator;
        private readonly LicensingOptions _options;
        /// <summary>
        /// Used only for the Free floor. Token binding is checked against options.DeviceMachineId
        /// instead.
        /// </summary>
        private readonly string _machineId;
        private Entitlement _current;
        // Org-suspension flag kept apart from the entitlement status, so the UI banner can
        // follow the portal's verdict while entitlement gating keeps using the resolved entitlement.
        private bool _orgSuspended;

        public LicenseService(SecureEntitlementStore store, EntitlementValidator validator, LicensingOptions options)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _machineId = LocalMachineId.Compute();
            // Resolved eagerly, so Current is non-null from construction on.
            _current = Resolve();
        }

        /// <summary>Current resolved entitlement. Non-null; Free floor when not licensed.</summary>
        public Entitlement Current => _current;

        public Edition CurrentEdition => _current.Edition;

        /// <summary>True when the module slug is in the entitlement's allowed modules list.</summary>
        public bool IsModuleEntitled(string moduleSlug) =>
            _validator.IsModuleEntitled(_current, moduleSlug);

        /// <summary>True while the user's seat in the active Team is suspended server-side.</summary>
        public bool OrgSuspended => _orgSuspended;

        /// <summary>
        /// Kept apart from _current, so Refresh never resets it.
        /// </summary>
        public void SetOrgSuspended(bool value) => _orgSuspended = value;

        /// <summary>
        /// Re-reads and re-verifies the token from disk. Call after activation/revalidation succeed.
        /// </summary>
        public void Refresh() => _current = Resolve();

        private Entitlement Resolve()
        {
            string token = _store.TryLoadToken();
            if (!string.IsNullOrEmpty(token))
            {
                // Unlike VerifySignature alone, the IsValid check applies status, expiry and
                // grace. An expired or revoked token resolves to Free here.
                Entitlement e = EntitlementToken.VerifySignature(token, _options.ProductSlug, _options.DeviceMachineId);
                if (e != null && _validator.IsValid(e, DateTimeOffset.UtcNow))
                    return e;
            }
            return FreeEntitlementFactory.CreateFloor(_options.ProductSlug, _machineId, _options.FreeModuleSlugs);
        }
    }
}
