namespace Lordador.Licensing.Core
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Talks to the licensing portal to activate / revalidate a licence on this machine.
    /// The client never decides trials, seats, or the per-tier device cap —
    /// the server is the source of truth.
    /// </summary>
    public interface ILicenseActivationClient
    {
        /// <summary>Activate a licence key on this machine (enforces the per-tier device cap).</summary>
        Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default);

        /// <summary>Revalidate an existing licence for this machine (revocation / catch-up).</summary>
        Task<ActivationOutcome> ValidateAsync(string licenseId, CancellationToken ct = default);

        /// <summary>Fetch the signed org entitlement for the current member (Team only).</summary>
        Task<ActivationOutcome> ResolveOrgEntitlementAsync(CancellationToken ct = default);
    }
}
