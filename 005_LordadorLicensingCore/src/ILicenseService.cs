namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Shared read API for the host process. Every module imports this to learn
    /// what the current user is entitled to. Must be non-blocking and must not
    /// call the portal — resolves entirely from the local token.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>Current resolved entitlement (non-null; Free floor when unlicensed).</summary>
        Entitlement Current { get; }

        /// <summary>Shortcut for <c>Current.Edition</c>.</summary>
        Edition CurrentEdition { get; }

        /// <summary>
        /// Returns true when the named module slug is included in the current
        /// entitlement's allowed module list.
        /// </summary>
        bool IsModuleEntitled(string moduleSlug);

        /// <summary>
        /// True while the portal reports the user's Team seat as suspended. The banner is keyed
        /// off THIS flag rather than <see cref="Current"/>; entitlement gating still uses Current.
        /// </summary>
        bool OrgSuspended { get; }

        /// <summary>
        /// Record a definitive org-suspension verdict (seat suspended) so the UI can paint the
        /// non-modal banner, while the entitlement gate keeps using the resolved entitlement.
        /// </summary>
        void SetOrgSuspended(bool value);

        /// <summary>Re-reads and re-verifies the token from disk. Call after activation/revalidation.</summary>
        void Refresh();
    }
}
