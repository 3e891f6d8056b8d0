using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Result of a user-driven activation attempt (UI-facing message).
    /// </summary>
    public sealed class ActivationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public Edition Edition { get; set; }

        public static ActivationResult Ok(Edition e, string msg) =>
            new ActivationResult { Success = true, Edition = e, Message = msg };
        public static ActivationResult Failed(string msg) =>
            new ActivationResult { Success = false, Message = msg };
    }

    /// <summary>
    /// Orchestrates user-driven activation against the portal: validate a licence key on this
    /// device, persist the portal-signed entitlement token, and refresh the active license.
    /// Pure orchestration over a small client interface so it's headless-testable; the server
    /// enforces the per-tier device cap.
    /// </summary>
    public sealed class LicenseActivationService
    {
        private readonly ILicenseActivationClient _client;
        private readonly SecureEntitlementStore _store;
        private readonly EntitlementValidator _validator;
        private readonly ILicenseService _license;
        private readonly LicensingOptions _options;
        private readonly OrgVerdictMemo _verdictMemo = new OrgVerdictMemo();

        public LicenseActivationService(
            ILicenseActivationClient client,
            SecureEntitlementStore store,
            EntitlementValidator validator,
            ILicenseService license,
            LicensingOptions options)
        {
            _client = client;
            _store = store;
            _validator = validator;
            _license = license;
            _options = options;
        }

        /// <summary>Activate a licence key on this device (Solo/Team).</summary>
        public async Task<ActivationResult> ActivateAsync(
            string licenseKey, CancellationToken ct = default)
        {
            // Whitespace-only keys fail here, before any network call.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return ActivationResult.Failed("Saisissez une clé de licence.");

            ActivationOutcome outcome;
            // Any exception, cancellation included, ends up as the network message below.
            try { outcome = await _client.ActivateAsync(licenseKey.Trim(), ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // Transport/server failure — keep the cached Free floor, surface a friendly error.
                Trace.WriteLine("License activate: transport failure: " + ex);
                return ActivationResult.Failed("Connexion impossible. Vérifiez votre réseau.");
            }

            if (!outcome.Success)
                return ActivationResult.Failed(FriendlyError(outcome));

            // Verify the portal-signed entitlement token with the embedded public key, persist it
            // (protected store), then refresh the process-wide active license.
            Entitlement ent = EntitlementToken.Verify(outcome.Token, _options.ProductSlug, DateTimeOffset.UtcNow);
            if (ent == null || !_validator.IsValid(ent, DateTimeOffset.UtcNow))
                return ActivationResult.Failed("Réponse d'activation invalide.");

            // Save comes before Refresh because Refresh re-reads the token from the store.
            _store.Save(outcome.Token);
            _license.Refresh();
            Trace.WriteLine($"License activated: edition {ent.Edition}, {ent.Modules.Count} modules");
            return ActivationResult.Ok(ent.Edition, "Licence activée.");
        }

        /// <summary>
        /// Connected-mode reconciliation: revalidate the cached solo license and, unless a personal
        /// paid license is active, fetch the org entitlement. Best-effort — transport failures are
        /// swallowed (offline path); active signals (revoked/not_found/no_org) clear the cached
        /// entitlement so the next resolve clamps to Free.
        /// </summary>
        public async Task RefreshAllAsync(CancellationToken ct = default)
        {
            // No persisted session: drop any cached org entitlement before revalidating.
            bool? persisted;
            // A null result, from a missing callback or one that threw, means "unknown" and clears
            // nothing. Only an explicit false clears.
            try { persisted = _options.HasPersistedSession?.Invoke(); } catch { persisted = null; }
            if (persisted == false) ClearOrgEntitlementIfAny();
            // Revalidation runs first so the personal-paid check below sees its outcome.
            await RevalidateAsync(ct).ConfigureAwait(false);
            var cur = _license.Current;
            // A non-Free entitlement with a LicenseId and no organization is personal. Only then
            // is the org lookup skipped.
            bool hasPersonalPaid = cur != null && cur.Edition != Edition.Free
                && string.IsNullOrEmpty(cur.OrganizationId) && !string.IsNullOrEmpty(cur.LicenseId);
            if (!hasPersonalPaid)
                await ResolveOrgEntitlementAsync(ct).ConfigureAwait(false);
        }

        public async Task RevalidateAsync(CancellationToken ct = default)
        {
            // Loads on signature, product and machine only. An expired solo token still gets
            // revalidated here.
            Entitlement cached = LoadCachedToken();
            // Only revalidate solo (LicenseId-bearing) tokens; org tokens come from
            // ResolveOrgEntitlementAsync.
            if (cached == null || string.IsNullOrEmpty(cached.LicenseId) || !string.IsNullOrEmpty(cached.OrganizationId))
                return;
            // Dev override tokens are never portal-signed → skip
            // remote validation. Free floor likewise has no portal token.
            if (cached.LicenseId == "DEV-OVERRIDE" || cached.LicenseId == "FREE-LOCAL")
                return;

            ActivationOutcome outcome;
            try
            {
                outcome = await _client.ValidateAsync(cached.LicenseId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Offline / transport: keep the local token; never weaken silently.
                Trace.WriteLine("License revalidate: offline/transport — keeping cached token: " + ex.Message);
                return;
            }

            if (outcome.Success)
            {
                Entitlement fresh = EntitlementToken.Verify(outcome.Token, _options.ProductSlug, DateTimeOffset.UtcNow);
                // A success whose token fails verification changes nothing; the stored token
                // stays.
                if (fresh != null)
                {
                    _store.Save(outcome.Token);
                    _license.Refresh();
                }
                return;
            }

            // Active revocation / other account / not found → clamp to Free now.
            string err = (outcome.Error ?? string.Empty).ToLowerInvariant();
            // Substring matching: any portal code containing one of these words clears. Every
            // other error keeps the cached token.
            if (err.Contains("revoked") || err.Contains("not_your") || err.Contains("not_found"))
            {
                Trace.WriteLine("License revalidate: " + outcome.Error + " → clearing cached entitlement");
                _store.Clear();
                _license.Refresh();
            }
        }

        /// <summary>
        /// Fetches the calling user's organization entitlement from the portal and, if present,
        /// verifies, persists, and activates it — overriding any solo license.
        /// Should be called after sign-in and after activation/revalidation.
        /// </summary>
        public async Task<OrgEntitlementVerdict> ResolveOrgEntitlementAsync(CancellationToken ct = default)
        {
            // Captured before the await, so a user switch during the call files the verdict under
            // the user it was asked for.
            string resolvedFor = CurrentUserIdOrEmpty();   // user the memory belongs to at write time
            ActivationOutcome outcome;
            try
            {
                outcome = await _client.ResolveOrgEntitlementAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Org entitlement: offline/transport - keeping cache: " + ex.Message);
                return Remember(OrgEntitlementVerdict.Unverified, resolvedFor);
            }

            if (outcome.Success)
            {
                Entitlement ent = EntitlementToken.Verify(outcome.Token, _options.ProductSlug, DateTimeOffset.UtcNow);
                if (ent != null && _validator.IsValid(ent, DateTimeOffset.UtcNow))
                {
                    // Must run before Save, which overwrites the active file that holds the
                    // personal token.
                    PreservePersonalBeforeOrgSave();
                    _store.Save(outcome.Token);
                    _license.SetOrgSuspended(false);    // active seat overrides a stale suspended flag
                    _license.Refresh();
                    Trace.WriteLine($"Org entitlement: Team granted ({ent.Modules.Count} modules, org {ent.OrganizationId})");
                    return Remember(OrgEntitlementVerdict.Granted, resolvedFor);
                }
                // A success with a token that fails checks is treated as transient. The store is
                // not touched.
                return Remember(OrgEntitlementVerdict.Unverified, resolvedFor);
            }

            // Map the portal error to a verdict: explicit removal / no seat and suspension are
            // definitive; anything else is treated as transient.
            OrgEntitlementVerdict verdict = OrgEntitlementVerdicts.FromError(outcome.Error);
            bool suspended = verdict == OrgEntitlementVerdict.Suspended;
            // Any non-suspended verdict clears the flag, including Unverified.
            _license.SetOrgSuspended(suspended);              // or clear if the portal said active
            // Only actionable verdicts may clear a cached org entitlement. Unverified = transient /
            // ambiguous (invalid_response, network, unknown): keep cache so a transient failure
            // never ejects an otherwise-healthy member. Definitive: NoSeat / Suspended.
            bool definitive = verdict != OrgEntitlementVerdict.Unverified;
            var cur = _license.Current;
            // Only an org-owned active token is cleared. A personal token is never removed by an
            // org verdict.
            if (definitive && cur != null && !string.IsNullOrEmpty(cur.OrganizationId))
            {
                string owner = cur.UserId ?? string.Empty;           // capture BEFORE clearing
                Trace.WriteLine("Org entitlement: " + outcome.Error + " - clearing cached org entitlement");
                _store.Clear();
                // Restore happens before Refresh so the refreshed entitlement picks up the
                // personal token.
                RestorePersonalIfOwner(owner);                        // fall back to personal Solo
                _license.Refresh();
            }
            return Remember(verdict, resolvedFor);
        }

        // -- user-scoped org verdict memory ---------------------------------------
        // Remembers the most recent org-entitlement verdict so read-path callers can distinguish
        // "verified non-Team" from "verification unavailable / transient".
        // Memory is user-scoped at write time and consulted after identity is known.
        private string CurrentUserIdOrEmpty()
        {
            // A missing or throwing callback yields an empty id, which the memo never matches.
            try { return _options.CurrentUserId?.Invoke() ?? string.Empty; } catch { return string.Empty; }
        }

        private OrgEntitlementVerdict Remember(OrgEntitlementVerdict v, string userId)
        {
            _verdictMemo.Record(v, userId);
            return v;
        }

        /// <summary>
        /// The verdict of the most recent org-entitlement resolve, for the given (current) user.
        /// Unverified when the memory belongs to a different user or identity is unknown (no-cross-user).
        /// Safe to read when org verification has not run (returns Unverified).
        /// </summary>
        public OrgEntitlementVerdict LastOrgVerdict => _verdictMemo.For(CurrentUserIdOrEmpty());

        /// <summary>Clears any cached org entitlement from the store + memo (used on sign-out).</summary>
        public void ClearOrgEntitlementIfAny()
        {
            // Runs even when no org token is active, so sign-out always leaves the memo and flag
            // empty.
            _verdictMemo.Reset();                                   // clean boundary per logout (user-scoped memo)
            _license.SetOrgSuspended(false);                        // clear the org-suspend flag
            var cur = _license.Current;
            if (cur != null && !string.IsNullOrEmpty(cur.OrganizationId))
            {
                string owner = cur.UserId ?? string.Empty;          // capture BEFORE clearing
                _store.Clear();
                RestorePersonalIfOwner(owner);                      // logout falls back to personal Solo
                _license.Refresh();
            }
        }

        /// <summary>
        /// Switches the active entitlement to the one cached for <paramref name="signedInUserId"/>,
        /// so a different sign-in on the same machine gets their OWN perms. If the cached token was
        /// issued to a different user, it's archived under that user first (their Solo/Team is
        /// preserved for when they sign back in) and the signed-in user's prior entitlement is
        /// restored if present.
        /// </summary>
        public void ClearIfDifferentUser(string signedInUserId)
        {
            // Without an identity the store is left as it is.
            if (string.IsNullOrEmpty(signedInUserId)) return;
            // Identity change (logout / account switch): memo is user-scoped but drops pre-switch
            // verdict so the next resolve re-verifies.
            if (!string.Equals(_license.Current?.UserId, signedInUserId, StringComparison.Ordinal))
                _verdictMemo.Reset();
            string cached = _store.TryLoadToken();
            if (string.IsNullOrEmpty(cached))
            {
                // Nothing active - restore this user's prior entitlement if any.
                if (_store.TryRestoreFor(signedInUserId))
                    _license.Refresh();
                return;
            }
            string owner = _license.Current?.UserId ?? string.Empty;
            if (string.IsNullOrEmpty(owner)) return;            // token without a user - keep it
            if (string.Equals(owner, signedInUserId, StringComparison.Ordinal)) return; // same user
            // If the new user has no archive, the active slot is now empty and Refresh yields the
            // Free floor.
            _store.ArchiveFor(owner);                            // preserve the previous user's Solo/Team
            _store.TryRestoreFor(signedInUserId);                // adopt the new user's prior entitlement, if any
            _license.Refresh();
        }

        // -- internals ------------------------------------------------------------

        private Entitlement LoadCachedToken()
        {
            string tok = _store.TryLoadToken();
            if (string.IsNullOrEmpty(tok)) return null;
            return EntitlementToken.VerifySignature(tok, _options.ProductSlug, _options.DeviceMachineId);
        }

        private void PreservePersonalBeforeOrgSave()
        {
            // Expiry is not checked, so an expired personal token is still preserved.
            var cached = LoadCachedToken();
            if (cached == null) return;
            // Only an intact PERSONAL token needs archiving.
            if (string.IsNullOrEmpty(cached.LicenseId) || !string.IsNullOrEmpty(cached.OrganizationId)) return;
            _store.ArchivePersonalCopy();
        }

        /// <summary>
        /// Restores an intact archived PERSONAL token for expectedOwner. Called only when the current
        /// (post-error) entitlement
        /// is org-owned - archive holds pre-org personal only, never clobbering.
        /// </summary>
        private void RestorePersonalIfOwner(string expectedOwner)
        {
            // Any failure leaves the store as it is, which resolves to the Free floor after
            // clearing.
            try
            {
                string tok = _store.PeekPersonalArchiveToken();
                if (string.IsNullOrEmpty(tok)) return;       // nothing archived -> Free floor (leave it)
                Entitlement verified = EntitlementToken.VerifySignature(tok, _options.ProductSlug, _options.DeviceMachineId);
                if (verified == null) return;                // tampered/wrong-product archive -> Free floor
                string archivedOwner = verified.UserId ?? string.Empty;
                // The owner check only applies when both ids are known. An empty id on either side
                // lets the restore proceed.
                if (!string.IsNullOrEmpty(expectedOwner) && !string.IsNullOrEmpty(archivedOwner)
                    && !string.Equals(archivedOwner, expectedOwner, StringComparison.Ordinal)) return; // owner mismatch
                _store.RestorePersonalArchive();      // fall back to the preserved personal entitlement
            }
            catch (Exception ex) { Trace.WriteLine("Personal restore: " + ex.Message); }
        }

        private static string FriendlyError(ActivationOutcome o)
        {
            string err = (o.Error ?? string.Empty).ToLowerInvariant();
            // Without a MaxDevices value the message shows 2.
            if (err.Contains("device_limit"))
                return $"Limite d'appareils atteinte ({o.MaxDevices ?? 2}). Désactivez un appareil.";
            if (err.Contains("license_not_found")) return "Clé de licence inconnue.";
            if (err.Contains("not_a_solo"))          return "Cette clé n'est pas une licence Solo.";
            if (err.Contains("not_your"))            return "Cette licence est rattachée à un autre compte.";
            // Must stay above "expired", which "trial_expired" also contains.
            if (err.Contains("trial_expired"))       return "La période d'essai est terminée.";
            if (err.Contains("expired"))             return "Licence expirée.";
            if (err.Contains("suspended"))           return "Licence suspendue.";
            if (err.Contains("revoked") || err.Contains("machine_revoked"))
                return "Licence révoquée.";
            if (err.Contains("unauthorized"))        return "Connectez-vous avant d'activer une licence.";
            if (err.Contains("missing_fingerprint")) return "Empreinte machine indisponible.";
            // Unmatched codes are shown raw so the user can report them.
            return "Échec de l'activation : " + (o.Error ?? "erreur inconnue");
        }
    }
}
