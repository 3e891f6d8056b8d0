using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Production.Services.Data.Access;
using Serilog;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// The production access probe. Calls two RPCs through the user's session and decides by result
    /// emptiness. Both calls share ONE combined deadline; a response arriving after that is discarded.
    /// A session that changed mid-probe is re-authorized once for the new session; an inconclusive second
    /// result degrades to Unverified (locked), never spins.
    /// </summary>
    internal sealed class SupabaseProductionAccessProbe : IProductionAccessProbe
    {
        /// <summary>
        /// Caps the whole probe, both RPCs together, when the constructor gets no timeout; a
        /// caller-supplied value replaces it.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

        private readonly SqmRestClient _rest;
        private readonly ISupabaseAuthService _auth;
        private readonly ProductionAccessMemory _memory;
        private readonly TimeSpan _timeout;

        public SupabaseProductionAccessProbe(SqmRestClient rest, ISupabaseAuthService auth, ProductionAccessMemory memory,
            TimeSpan? timeout = null)
        {
            _rest = rest ?? throw new ArgumentNullException(nameof(rest));
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _memory = memory ?? throw new ArgumentNullException(nameof(memory));
            _timeout = timeout ?? DefaultTimeout;
        }

        public Task<ProductionAccessKind> CheckAsync(CancellationToken ct) => RunAsync(ct, allowRetry: true);

        private async Task<ProductionAccessKind> RunAsync(CancellationToken ct, bool allowRetry)
        {
            // Signed out → not signed in. No user but a restorable session is Unverified — locked, recoverable.
            if (!_auth.IsAuthenticated)
                return _auth.HasPersistedSession ? ProductionAccessKind.Unverified : ProductionAccessKind.NotSignedIn;

            string user = _auth.CurrentUser?.Id;
            if (_memory.IsGranted(user))
                return ProductionAccessKind.Granted;

            // One combined deadline for the whole bounded probe (both RPCs). The work task is kept and
            // observed, so a response that arrives AFTER the cap is never used.
            System.Threading.Tasks.Task<ProductionAccessKind> work = QueryAsync(user, ct);
            // The delay takes no token, so cancelling alone does not end the wait early; a
            // cancelled work task can still finish first and its cancellation surfaces at the
            // await below.
            var deadline = System.Threading.Tasks.Task.Delay(_timeout);
            var first = await System.Threading.Tasks.Task.WhenAny(work, deadline).ConfigureAwait(false);
            if (!ReferenceEquals(first, work))
            {
                // Timed out, but if the caller has cancelled, a throw is preferred over reporting
                // Unverified.
                ct.ThrowIfCancellationRequested();                                 // owner teardown/supersede wins
                // The late task is left running; reading its Exception marks a fault as observed
                // so it is not raised later as an unobserved task exception.
                _ = work.ContinueWith(t => { var _ = t.Exception; },               // observe the late outcome
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                Log.Information("Production access probe: timed out (user {UserId})", user);
                return ProductionAccessKind.Unverified; // inconclusive: kept locked, never leaked through
            }

            // Work finished inside the deadline; any exception or cancellation it carries
            // propagates from here.
            ProductionAccessKind outcome = await work.ConfigureAwait(false);

            // The result is accepted ONLY if the SAME authenticated user remains after it completes.
            // A session that CHANGED identity mid-probe is re-authorized once for the new session.
            string userEnd = _auth.CurrentUser?.Id;
            // A sign-out or a different user id after the queries means the lists answered for
            // another session. The retry passes allowRetry false, so the recursion is at most one
            // level deep.
            if (!_auth.IsAuthenticated || userEnd != user)
                return allowRetry ? await RunAsync(ct, allowRetry: false).ConfigureAwait(false)
                                  : ProductionAccessKind.Unverified;              // one retry then inconclusive

            // The grant is recorded under the id that started the probe, which the check above
            // proved is still the current user.
            if (outcome == ProductionAccessKind.Granted) _memory.RememberGranted(user);
            // Only a grant is remembered; every other outcome is re-verified next time.
            Log.Information("Production access probe: {Kind} (user {UserId})", outcome, user);
            return outcome;
        }

        private async Task<ProductionAccessKind> QueryAsync(string user, CancellationToken ct)
        {
            // Entitled list first; fall back to the pending list ONLY when the entitled list is empty.
            var entitled = await ListAsync("sqm_entitled_orgs", ct).ConfigureAwait(false);
            ProbeListOutcome? pending = null;
            // A null pending value tells Decide that the second list was never asked, as distinct
            // from an empty or failed one.
            if (entitled == ProbeListOutcome.Empty)
            {
                pending = await ListAsync("sqm_pending_init_orgs", ct).ConfigureAwait(false);
            }

            return ProductionAccessRules.Decide(true, entitled, pending);
        }

        private async Task<ProbeListOutcome> ListAsync(string rpc, CancellationToken ct)
        {
            RestResponse res = await _rest.RpcAsync(rpc, new JObject(), ct).ConfigureAwait(false);
            // Status 0 or 5xx is treated like being offline: the server's answer is unknown, not a
            // denial.
            if (res.Offline || res.Status == 0 || res.Status >= 500)
                return ProbeListOutcome.Unreachable;
            // Only 401 maps to Unauthorized; other 4xx codes fall through to Unreachable at the
            // end.
            if (res.Status == 401)
                return ProbeListOutcome.Unauthorized;
            // A 2xx with a JSON array can only mean Empty/NonEmpty; any other status or body is Unreachable.
            if (res.Status >= 200 && res.Status < 300 && res.Body is JArray a)
                return a.Count > 0 ? ProbeListOutcome.NonEmpty : ProbeListOutcome.Empty;
            return ProbeListOutcome.Unreachable;
        }
    }
}
