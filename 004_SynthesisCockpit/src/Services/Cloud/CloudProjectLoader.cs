using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services.Auth;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Cloud → publication. <see cref="CreateAsync"/> creates a project and pushes its lots;
    /// <see cref="LoadAsync"/> loads a project from the cloud and publishes the assembled model
    /// to the live <c>MainViewModel</c> (or through <c>MainViewModel.SetPendingModel</c>).
    /// </summary>
    internal static class CloudProjectLoader
    {
        /// <summary>
        /// Written by CreateAsync and LoadAsync and read by callers after they return. The value is
        /// shared across all calls, so concurrent loads overwrite each other's error.
        /// </summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// Sentinel <see cref="LastError"/> when <see cref="LoadAsync"/> aborted because the
        /// signed-in identity changed between the model build and its publication — the loaded
        /// bundle belongs to the previous identity and must not be applied. Callers log it
        /// instead of raising an error dialog for a valid account-switch cancellation.
        /// </summary>
        public const string SessionChangedError = "session_changed";

        /// <summary>
        /// Replaced by a fresh list on every CreateAsync. It stays empty when every lot was
        /// created.
        /// </summary>
        public static System.Collections.Generic.List<string> FailedLots { get; private set; }

        /// <summary>
        /// Crée un projet via l'API, pousse les lots, puis renvoie l'id du projet créé — ou <c>null</c>
        /// en cas d'erreur (<see cref="LastError"/>). Les lots non créés sont listés dans
        /// <see cref="FailedLots"/>.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> CreateAsync(CreateProjectRequest request)
        {
            LastError = null;
            FailedLots = new System.Collections.Generic.List<string>();

            // The project is created with its name and code. Users, paths and workset in the
            // request are not sent here.
            var created = await CloudServices.Api.CreateProjectAsync(request.Name, request.Code).ConfigureAwait(false);
            if (!created.Ok)
            {
                LastError = created.Error;
                return null;
            }

            // Lots are added one by one, in order. A failed lot is recorded and skipped, and the
            // project id is still returned.
            foreach (var lot in request.Lots ?? new System.Collections.Generic.List<LotEntry>())
            {
                var lotResult = await CloudServices.Api
                    .AddLotAsync(created.Value.Id, lot.Code, lot.Label, lot.ColorHex).ConfigureAwait(false);
                if (!lotResult.Ok)
                {
                    // Lot creation failing shouldn't prevent project creation; log details.
                    Serilog.Log.Warning("AddLot {Lot} failed: {Err}", lot.Code, lotResult.Error);
                    FailedLots.Add(lot.Code);
                }
            }

            return created.Value.Id;
        }

        /// <summary>
        /// True when the identity the document was built for is still the session identity
        /// (connected + same user id).
        /// </summary>
        private static bool StillSameAccount(string authUserId)
        {
            // No user id was captured at the start of the load, for example when signed out, so
            // the result can never count as the same account.
            if (string.IsNullOrEmpty(authUserId)) return false;
            if (CloudServices.Auth?.IsAuthenticated != true) return false;
            return string.Equals(
                CloudServices.Auth.CurrentUser?.Id,
                authUserId,
                System.StringComparison.Ordinal);
        }

        private static volatile string _settingsProjectId;
        private static volatile JObject _settings;

        /// <summary>
        /// Paramètres du projet dont <see cref="LoadAsync"/> a chargé le bundle le plus récemment,
        /// s'il correspond à <paramref name="projectId"/> — <c>null</c> sinon (aucun projet encore
        /// chargé, ou bundle d'un autre projet).
        /// </summary>
        public static JObject SettingsFor(string projectId)
        {
            // The settings reference is read before the id is checked. The two static fields are
            // written separately, so they can still briefly belong to different loads.
            var cached = _settings;
            if (projectId == null ||
                !string.Equals(_settingsProjectId, projectId, System.StringComparison.OrdinalIgnoreCase))
                return null;
            return cached;
        }

        public static async System.Threading.Tasks.Task<bool> LoadAsync(string projectId)
        {
            try
            {
                LastError = null;
                // The identity this load runs under. The model is built for this identity; if the
                // account changes while the bundle/reservations are in flight, publishing the
                // already-built model would put the previous identity's data under the new one.
                var authUserId = CloudServices.Auth?.CurrentUser?.Id;
                var bundleResult = await CloudServices.Api.GetProjectAsync(projectId).ConfigureAwait(false);
                if (!bundleResult.Ok)
                {
                    LastError = bundleResult.Error;
                    Serilog.Log.Warning("CloudProjectLoader.LoadAsync failed for {ProjectId}: {Error}", projectId, LastError);
                    return false;
                }
                if (bundleResult.Value?.Project == null)
                {
                    LastError = "empty_project";
                    Serilog.Log.Warning("CloudProjectLoader.LoadAsync: empty project bundle for {ProjectId}", projectId);
                    return false;
                }

                var membersResult = await CloudServices.Api.ListMembersAsync(projectId).ConfigureAwait(false);
                // Members and requests are optional: a failure becomes an empty list. Reservations
                // are required, and their failure aborts the load.
                var reservationsResult = await CloudServices.Api.ListAllReservationsAsync(projectId).ConfigureAwait(false);
                var requestsResult = await CloudServices.Api.ListRequestsAsync(projectId).ConfigureAwait(false);
                if (!reservationsResult.Ok)
                {
                    LastError = reservationsResult.Error;
                    Serilog.Log.Warning("CloudProjectLoader.LoadAsync failed for {ProjectId}: {Error}", projectId, LastError);
                    return false;
                }

                var model = CloudModelAssembler.Assemble(
                    bundleResult.Value,
                    membersResult.Ok ? membersResult.Value : new System.Collections.Generic.List<ScMember>(),
                    reservationsResult.Value,
                    requestsResult.Ok ? requestsResult.Value : new System.Collections.Generic.List<ScRequest>());

                // Identity changed while loading: drop the stale bundle instead of applying it under
                // the new identity. Session/context are only touched on the same-account path below.
                if (!StillSameAccount(authUserId))
                {
                    LastError = SessionChangedError;
                    Serilog.Log.Warning("CloudProjectLoader.LoadAsync for {ProjectId}: the signed-in account changed mid-load — the assembled model is discarded instead of re-establishing the previous account's session", projectId);
                    return false;
                }

                // The session, the settings and the read-only flag are set here, before the UI
                // action runs. That action is still queued when true is returned, and it may still
                // discard the model.
                CloudSession.Set(projectId, bundleResult.Value.MyMembership?.Role, bundleResult.Value.MyMembership?.LotCode);
                _settingsProjectId = projectId;
                _settings = bundleResult.Value.Project.Settings;
                // A bundle with no membership for the caller opens the project read-only.
                var readOnly = bundleResult.Value.MyMembership == null; // non-member → observer
                RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() =>
                {
                    // Last-mile guard: the account can also change while this action is queued
                    // on the dispatcher. Same rule, same discard.
                    if (!StillSameAccount(authUserId))
                    {
                        LastError = SessionChangedError;
                        Serilog.Log.Warning("Cloud project {ProjectId}: the signed-in account changed before the model reached the UI — not applied", projectId);
                        return;
                    }

                    OpnService.DetachCurrent();

                    // Cloud membership role → session role: syn → SYN, str → STR,
                    // otherwise the member's lot (BE when none).
                    var membership = bundleResult.Value.MyMembership;
                    if (membership != null)
                    {
                        // Example: Role "Str" gives "STR". Role "be" with LotCode "ELEC" gives
                        // "ELEC". Role "be" with no lot gives "BE".
                        var role = string.Equals(membership.Role, "syn", System.StringComparison.OrdinalIgnoreCase) ? "SYN"
                            : string.Equals(membership.Role, "str", System.StringComparison.OrdinalIgnoreCase) ? "STR"
                            : string.IsNullOrEmpty(membership.LotCode) ? "BE" : membership.LotCode;
                        if (SessionContext.CurrentUser == null)
                        {
                            Serilog.Log.Warning("Cloud project {ProjectId}: legacy session identity was missing — rebuilding it from the cloud auth user before applying membership", projectId);
                            CockpitInteractiveAuth.ApplySignedInUser();
                            if (SessionContext.CurrentUser == null)
                            {
                                Serilog.Log.Warning("Cloud project {ProjectId}: no cloud auth user either — membership role {Role} not applied to the legacy session", projectId, membership.Role);
                            }
                        }
                        if (SessionContext.CurrentUser != null)
                        {
                            SessionContext.ApplyProjectMembership(new UserProfile
                            {
                                Id = SessionContext.CurrentUser.Id,
                                Name = SessionContext.CurrentUser.DisplayName,
                                Email = SessionContext.CurrentUser.Email,
                                DalrebexUsername = SessionContext.CurrentUser.Email,
                                Role = role,
                                Lot = membership.LotCode
                            });
                        }
                    }
                    SessionContext.InitializeProject(new DalrebexProject { Id = bundleResult.Value.Project.Id, Name = bundleResult.Value.Project.Name });

                    if (SynthesisCockpit.ViewModels.MainViewModel.Instance != null)
                    {
                        SynthesisCockpit.ViewModels.MainViewModel.Instance.LoadModel(model, readOnly);
                        if (readOnly)
                            SynthesisCockpit.ViewModels.MainViewModel.Instance.UpdateReadOnlyState(true, Lordador.UI.Helpers.LocalizationService.GetString("Banner_ReadOnlyNotMember"));
                    }
                    else
                    {
                        SynthesisCockpit.ViewModels.MainViewModel.SetPendingModel(model, readOnly,
                            readOnly ? Lordador.UI.Helpers.LocalizationService.GetString("Banner_ReadOnlyNotMember") : null);
                    }
                }));

                Serilog.Log.Information("Cloud project {ProjectId} loaded ({Count} reservations, readOnly={ReadOnly})",
                    projectId, model.Reservations?.Count ?? 0, readOnly);
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception gives false with an "exception: …" error, so callers never see the
                // exception itself.
                LastError = "exception: " + ex.Message;
                Serilog.Log.Error(ex, "CloudProjectLoader.LoadAsync crashed for {ProjectId}", projectId);
                return false;
            }
        }
    }
}
