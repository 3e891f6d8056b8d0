/*
 * Hooks a plugin module into the Revit host. Initialize runs a chain of setup steps: logging,
 * localization, theme tokens, session and cloud-auth restore, Revit event subscriptions, context,
 * dialog wiring and the integrity monitor. Most later steps sit in their own try, so a failure is
 * logged and the rest still run. The Revit event handlers then drive per-document work: on open
 * they build authority, workset and permission services from the project config, auto-detect or
 * cloud-load a project, and post panel updates through the WPF dispatcher; around synchronization
 * they gate the sync, then back up and recheck the central .opn and reconcile reservations. Static
 * fields carry the compromised-state service and geometric monitor from Initialize to the
 * handlers, CreateRibbon reads the _initFailed flag set by Initialize, and Shutdown removes the
 * handlers and releases the lock and log.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Commands;
using SynthesisCockpit.Events;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Auth;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Integrity;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.Services.Persistence;
using SynthesisCockpit.Services.Requests;
using SynthesisCockpit.Services.Status;
using SynthesisCockpit.Services.Worksets;
using SynthesisCockpit.Services.Worksharing;
using SynthesisCockpit.ViewModels;
using SynthesisCockpit.Views;
using Serilog;

namespace SynthesisCockpit;

public sealed class LordadorModule
{
    /// <summary>
    /// Created in Initialize and used by the post-sync handler to raise Red alerts when the central
    /// .opn cannot be reloaded; stays null if its setup step threw, which is why callers use ?.
    /// </summary>
    private static CompromisedStateService? _compromisedService;
    /// <summary>
    /// Receives changes from OnDocumentChangedSentinel; when its setup step failed it stays null
    /// and document changes are simply not monitored.
    /// </summary>
    private static GeometricChangeMonitor?  _geometricMonitor;
    /// <summary>
    /// Set first in Initialize and used for its event subscriptions; Shutdown works from the app
    /// passed to it instead.
    /// </summary>
    private static UIControlledApplication? _app;
    /// <summary>
    /// Set only by the failed license check or by an exception escaping the outer try; failures
    /// caught inside a single step leave it false.
    /// </summary>
    private bool _initFailed;

    public void Initialize(UIControlledApplication app)
    {
        // Each step below sits in its own try so a failure only loses that step; only the license
        // check and the outer catch stop startup and block the ribbon.
        _app = app;
        try
        {
            LogService.Init();

            // Localization must be loaded before any XAML that resolves
            // localized resources is constructed.
            try { LocalizationService.Initialize(); }
            catch (Exception ex) { LogService.Warning("Localization init failed: {Message}", ex.Message); }

            try { ApplySynthesisTokens(); }
            catch (Exception ex) { LogService.Warning("ThemeManager.SetTokenSources failed: {Message}", ex.Message); }

            // Returning here happens before any event subscription, so a failed check leaves the
            // module inert and CreateRibbon adds nothing.
            if (!ValidateLicense())
            {
                LogService.Warning("License validation failed — plugin will not load.");
                _initFailed = true;
                return;
            }

            // Restore the saved session from disk. Restore failures are logged.
            try
            {
                DalrebexAuthService.Instance.TryLoadSavedSession();
                LogService.Info("Session restore attempted.");
            }
            catch (Exception ex)
            {
                LogService.Warning("Session restore failed: {Message}", ex.Message);
            }

            try
            {
                // If this throws, the auth subscription and background restore below are both
                // skipped and the outer catch of this block logs at Error.
                CloudServices.Initialize();

                // Mirror shared-lib auth changes into the Cockpit identity.
                try
                {
                    // Kept in its own try so a failure here still lets the background session
                    // restore start.
                    CloudServices.Auth.AuthStateChanged += OnSharedAuthStateChanged;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Synthesis auth state subscription failed");
                }

                // Restore the persisted cloud session in the background, then
                // mirror the user into Cockpit. Failures are logged at Warning.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // Runs on a thread-pool task whose result is discarded, so exceptions are
                        // caught inside the lambda; with ConfigureAwait(false) ApplySignedInUser
                        // also runs off Revit's thread.
                        var restored = await Lordador.Auth.Supabase.SharedAuth
                            .EnsureRestoredAsync().ConfigureAwait(false);
                        Log.Information("Synthesis cloud session restore: {Restored}", restored);
                        if (restored)
                        {
                            CockpitInteractiveAuth.ApplySignedInUser();
                        }
                    }
                    catch (Exception ex) { Log.Warning(ex, "Synthesis silent session restore failed"); }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CloudServices.Initialize failed");
            }

            try
            {
                // DocumentChanged gets two handlers, this one and OnDocumentChangedSentinel below,
                // and Shutdown removes both; if one += throws, the rest of this block is skipped.
                _app.ControlledApplication.DocumentChanged   += DocumentChangedHandler.OnDocumentChanged;
                _app.ViewActivated                          += DocumentChangedHandler.OnViewActivated;
                _app.ControlledApplication.DocumentOpened    += OnDocumentOpened;
                _app.ControlledApplication.DocumentSynchronizingWithCentral    += OnDocumentSynchronizingWithCentral;
                _app.ControlledApplication.DocumentSynchronizedWithCentral +=
                    OnDocumentSynchronizedWithCentral;
                WorksharingAwarenessService.Instance.SubscribeToEvents(_app);
                _app.ControlledApplication.DocumentChanged += OnDocumentChangedSentinel;
                LogService.Info("Revit events subscribed.");
            }
            catch (Exception ex) { LogService.Error(ex, "Event subscription failed"); }

            try
            {
                RevitContextService.RevitVersionNumber = _app.ControlledApplication.VersionNumber;
                RevitContextService.Initialize();
                LogService.Info("RevitContextService initialized.");
            }
            catch (Exception ex) { LogService.Error(ex, "RevitContextService initialization failed"); }

            // Point the shared MessageDialog at Synthesis's main panel, so its
            // popups are owned by the panel.
            try { WireMessageDialog(); }
            catch (Exception ex) { LogService.Warning("MessageDialog wiring failed: {Message}", ex.Message); }

            try
            {
                BindProjectEventHandler.Register();
                LogService.Info("BindProjectEventHandler registered.");
            }
            catch (Exception ex) { LogService.Error(ex, "BindProjectEventHandler registration failed"); }

            try
            {
                // One CompromisedStateService instance is shared by the monitor, the banner view
                // model and the sync handler; the banner view model is not kept in a field here.
                _compromisedService = new CompromisedStateService();
                _geometricMonitor = new GeometricChangeMonitor(
                    _compromisedService,
                    new StatusTransitionService());
                _ = new CompromisedBannerViewModel(_compromisedService);
                LogService.Info("GeometricChangeMonitor initialized.");
            }
            catch (Exception ex) { LogService.Error(ex, "GeometricChangeMonitor initialization failed"); }

            // Cache the main window handle for standalone dialogs (SaveFileDialog).
            try
            {
                // Runs after RevitContextService.Initialize above, going through its
                // InvokeOnRevitThread to reach the UIApplication.
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    RevitContextService.CacheMainWindowHandle(uiapp.MainWindowHandle);
                });
            }
            catch (Exception ex) { LogService.Warning("Active document check on startup failed: {Message}", ex.Message); }

            // Process exit repeats Shutdown's last two steps, releasing the .opn lock and flushing
            // the log even when Shutdown never ran.
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                OpnService.ReleaseLock();
                LogService.CloseAndFlush();
            };

            LogService.Info("Synthesis Cockpit startup complete.");
        }
        catch (Exception ex)
        {
            // Any exception not caught by a step's own try lands here and marks init failed, so
            // the ribbon is not created.
            _initFailed = true;
            LogService.Error(ex, "Synthesis module init failed");
        }
    }

    /// <summary>
    /// Builds per-document services from the project config, then runs three optional stages
    /// (project auto-detect, auto init and migrate, cloud auto-load), each in its own try, so a
    /// failure there does not stop the read-only update posted to the panel.
    /// </summary>
    private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        try
        {
            var doc = e.Document;
            if (doc == null) return;

            var currentUser = doc.Application.Username;

            string? filePath = doc.PathName;
            // For a workshared document with no PathName the central path is used; if conversion
            // fails, filePath stays empty and LoadFrom receives that empty value.
            if (string.IsNullOrEmpty(filePath) && doc.IsWorkshared)
            {
                try
                {
                    filePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                }
                catch { /* ignore failure */ }
            }

            // The config supplies both the authority rules, applied to the Revit username, and the
            // workset name used by WorksetService.
            var projectConfig = EltelorProjectConfig.LoadFrom(filePath);
            var authorityService = new AuthorityService(currentUser, projectConfig);

            var worksetService    = new WorksetService(projectConfig.WorksetName);
            var permissionFacade  = new PermissionServiceFacade(authorityService, worksetService);
            permissionFacade.SetContext(doc);

            var reason     = authorityService.GetReadOnlyMessage(doc);
            // The document counts as read-only for any reason other than None; the message and
            // flag are computed once and captured by the panel updates below.
            var isRO       = authorityService.GetReadOnlyReason(doc) != ReadOnlyReason.None;
            var currentRole = authorityService.GetCurrentUserRole();
            LogDocumentContext(doc, source: nameof(OnDocumentOpened));

            // Auto-detect the project from the opened model when none is loaded yet.
            try
            {
                // A detected project is opened from its .opn (local mode): the user's membership
                // is read from the file, then the model goes to the panel (or waits for it).
                if (!SessionContext.HasProject
                    && DalrebexProjectService.Instance.TryDetectProjectFromRvt(doc, out var detectedProject))
                {
                    // Reached only when no project is in session and detection succeeds; the
                    // project is initialized before membership is applied, and membership is
                    // applied only when the .opn maps the Revit user to a member.
                    LogService.Info("Projet ELTELOR détecté '{Name}' — ouverture du .opn.",
                        detectedProject?.Name);
                    var opnModel = OpnService.Load(DalrebexProjectService.OpnPathFor(doc));
                    SessionContext.InitializeProject(detectedProject);
                    var member = SentinelIdentityService.MapToMember(opnModel, currentUser, doc);
                    if (member != null) SessionContext.ApplyProjectMembership(member);
                    PostLocalModel(opnModel, isRO, reason);
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("Project auto-detect failed: {Message}", ex.Message);
            }

            // Local projects without a ELTELOR workset get initialized and migrated automatically.
            try
            {
                // Auto init and migrate runs only for a workshared document with a project in
                // session, an authorized user, and no cloud project, checked both by the session
                // flag and by the current model's IsCloud.
                if (doc.IsWorkshared && SessionContext.HasProject && authorityService.IsCurrentUserAuthorized()
                    && !CloudSession.IsCloudProject)
                {
                    bool isCloud = MainViewModel.Instance?.CurrentModel?.IsCloud == true;
                    if (!isCloud)
                    {
                        // Any user workset whose name starts with "ELTELOR_" in any case counts,
                        // so "eltelor_Reservations" blocks the auto init.
                        var hasEltelor = new FilteredWorksetCollector(doc)
                            .OfKind(WorksetKind.UserWorkset)
                            .Cast<Workset>()
                            .Any(ws => ws.Name.StartsWith("ELTELOR_", StringComparison.OrdinalIgnoreCase));
                        if (!hasEltelor)
                        {
                            LogService.Info("OnDocumentOpened: workset ELTELOR absent — déclenchement Init+Migrate automatique.");
                            // Initialization comes before migration; the migration reports moved
                            // and skipped counts, which are only logged.
                            worksetService.InitializeProject(doc);
                            var (migMoved, migSkipped) = worksetService.MigrateLegacyReservations(doc);
                            LogService.Info("Auto Init+Migrate terminé — moved={Moved} skipped={Skipped}.",
                                migMoved, migSkipped);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("Auto Init+Migrate échoué: {Message}", ex.Message);
            }

            // Queued on the dispatcher rather than run here; Instance is rechecked inside because
            // the panel may not exist when the update runs.
            PostToPanel(() =>
            {
                MainViewModel.Instance?.UpdateReadOnlyState(isRO, reason);
                MainViewModel.Instance?.RefreshReservations();
            });
            LogService.Info("OnDocumentOpened: user={User} role={Role} isRO={IsRO}",
                currentUser, currentRole, isRO);

            // Cloud project auto-open: when the document is bound to a cloud
            // project, load it directly. Not gated on SessionContext.HasProject.
            try
            {
                // Independent of SessionContext.HasProject, so it can also run after the local
                // auto-detect above has loaded a project.
                if (CloudServices.IsInitialized
                    && CloudServices.Auth.IsAuthenticated
                    && ProjectBindingService.TryGetProjectId(doc, out var boundProjectId))
                {
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Runs in the background; only the "not_a_member" failure is logged here.
                        var ok = await CloudProjectLoader.LoadAsync(boundProjectId).ConfigureAwait(false);
                        if (!ok && CloudProjectLoader.LastError == "not_a_member")
                        {
                            Log.Information("Projet Lordador détecté ({ProjectId}) — accès non accordé, demander au coordinateur",
                                boundProjectId);
                        }
                    });
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Cloud auto-load skipped"); }
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Application.OnDocumentOpened failed");
        }
    }

    /// <summary>
    /// Posts a panel update to the WPF dispatcher. NoInlining, like WireMessageDialog, keeps the
    /// dispatcher from being resolved in the event handlers, so a failure to reach it is logged
    /// here and the handler's remaining steps still run.
    /// </summary>
    static void PostToPanel(Action update)
    {
        try { PostToPanelCore(update); }
        catch (Exception ex) { LogService.Warning("Panel update not posted: {Message}", ex.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PostToPanelCore(Action update) => RevitContextService.WpfDispatch.BeginInvoke(update);

    /// <summary>
    /// A local model goes to the open panel, or waits as the pending model for the next one.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PostLocalModel(OpeningModel model, bool isRO, string reason)
    {
        // With no panel yet, the model, flag and reason are stored as pending; with a panel,
        // LoadModel receives the model and flag but not the reason.
        if (MainViewModel.Instance == null)
        {
            MainViewModel.SetPendingModel(model, isRO, reason);
            return;
        }
        PostToPanel(() => MainViewModel.Instance?.LoadModel(model, isRO));
    }

    /// <summary>
    /// Lets the sync proceed when the permission facade is absent (null gives true), allows .opn
    /// writes, or the resolved role is BE; otherwise it cancels if possible and posts a warning
    /// dialog.
    /// </summary>
    private static void OnDocumentSynchronizingWithCentral(
        object? sender,
        DocumentSynchronizingWithCentralEventArgs e)
    {
        try
        {
            if (PermissionServiceFacade.Instance?.CanWriteOpn() ?? true)
                return;

            if (SynthesisCockpit.Services.Authority.RoleResolver.Resolve() == SynthesisCockpit.Models.ProjectRole.BE)
                return;

            // A non-cancellable sync still goes ahead; the user then gets only the warning dialog.
            if (e.Cancellable)
            {
                e.Cancel();
                LogService.Warning("SWC annulé — utilisateur non-SYN ({Role}).",
                    PermissionServiceFacade.Instance != null ? "non-SYN" : "inconnu");
            }

            PostToPanel(() =>
            {
                MessageDialog.Warning(LocalizationService.GetString("Msg_SyncBlockedBody"),
                    LocalizationService.GetString("Msg_SyncBlockedTitle"));
            });
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OnDocumentSynchronizingWithCentral failed");
        }
    }

    /// <summary>
    /// Returns PathName when set, otherwise the user-visible central path of a workshared document;
    /// a conversion error or a non-workshared document yields null.
    /// </summary>
    private static string? GetCentralPath(Document doc)
    {
        if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName;
        if (doc.IsWorkshared)
        {
            try
            {
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(
                    doc.GetWorksharingCentralModelPath());
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Post-sync steps run in order: back up and recheck the central .opn, reconcile passively,
    /// detect requests, refresh worksharing awareness and permissions, then refresh the panel; one
    /// outer try means an early throw skips the later steps.
    /// </summary>
    private static void OnDocumentSynchronizedWithCentral(
        object? sender,
        DocumentSynchronizedWithCentralEventArgs e)
    {
        try
        {
            var doc = e.Document;
            if (doc == null) return;

            // Back up the central .opn and verify that it still loads.
            var centralPath = GetCentralPath(doc);
            var persistence = new OpnPersistenceService();
            // With no central path, opnPath is null, so the backup, the reload check and the
            // request save below are all skipped.
            string? opnPath = !string.IsNullOrEmpty(centralPath)
                ? persistence.GetCentralOpnPath(centralPath)
                : null;

            if (!string.IsNullOrEmpty(opnPath) && System.IO.File.Exists(opnPath))
            {
                // The backup is taken before the reload check, so it exists even when the reload
                // then fails.
                persistence.CreateBackup(opnPath);
                LogService.Info("SWC: backup .opn créé — {Path}", opnPath);

                try
                {
                    // A null load and a thrown exception both raise a Red "SignatureMismatch"; if
                    // the compromised service was never created, nothing is raised, though the
                    // exception is still logged.
                    if (persistence.LoadFromCentral(opnPath) == null)
                    {
                        _compromisedService?.Trigger("SignatureMismatch",
                            "Impossible de recharger .opn après SWC — " + opnPath,
                            SentinelSeverity.Red);
                    }
                }
                catch (Exception sigEx)
                {
                    _compromisedService?.Trigger("SignatureMismatch",
                        "Erreur signature .opn après SWC: " + sigEx.Message,
                        SentinelSeverity.Red);
                    LogService.Error(sigEx, "SWC: vérification signature .opn échouée");
                }
            }

            // Reconcile local state FROM the freshly synchronized central
            // document (passive mode).
            var model = MainViewModel.Instance?.CurrentModel;
            if (model != null)
            {
                // Runs for cloud and local models alike whenever the panel holds a current model.
                ReservationSyncService.ReconciliatePassive(doc, model);
            }

            // Detect requests left active in the synced document (local projects only).
            if (model != null && !model.IsCloud && !CloudSession.IsCloudProject)
            {
                // The .opn is saved only when new requests were found and its path is known; for
                // example, 2 new requests with no central path refresh the panel but save nothing.
                int newRequests = RequestDetectionService.DetectAndRegister(doc, model);
                if (newRequests > 0)
                {
                    if (!string.IsNullOrEmpty(opnPath))
                    {
                        OpnService.Save(opnPath, model);
                    }
                    PostToPanel(() =>
                    {
                        MainViewModel.Instance?.RequestsVM?.Refresh();
                    });
                    LogService.Info("RequestDetectionService: {Count} nouvelle(s) demande(s) enregistrée(s) post-SWC.",
                        newRequests);
                }
            }

            WorksharingAwarenessService.Instance.RefreshAll();
            // The permission context is reset to this document, so its answers reflect the
            // just-synchronized state.
            PermissionServiceFacade.Instance?.SetContext(doc);

            PostToPanel(() =>
            {
                MainViewModel.Instance?.RefreshReservations();
            });

            LogService.Info("Application.OnDocumentSynchronizedWithCentral terminé.");
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Application.OnDocumentSynchronizedWithCentral failed");
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void WireMessageDialog()
    {
        // Dialogs dispatch through Revit's WPF dispatcher, and the owner lambda is evaluated at
        // each call, giving whichever MainPanel is current then.
        MessageDialog.UiDispatcher = RevitContextService.WpfDispatch;
        MessageDialog.OwnerResolver = () => SynthesisCockpit.Views.MainPanel.Current;
        MessageDialog.DefaultTitle = "Lordador Synthesis";
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void ApplySynthesisTokens()
    {
        // Pack URIs for the dark and light token dictionaries in this assembly's resources.
        ThemeManager.SetTokenSources(
            darkPackUri:  "/SynthesisCockpit;component/Resources/Tokens.Synthesis.Dark.xaml",
            lightPackUri: "/SynthesisCockpit;component/Resources/Tokens.Synthesis.Light.xaml");
    }

    /// <summary>
    /// Changes made while RevitWriteService.IsWriting is set are not passed to the geometric
    /// monitor.
    /// </summary>
    static void OnDocumentChangedSentinel(object? sender, DocumentChangedEventArgs e)
    {
        if (RevitWriteService.IsWriting) return;
        try
        {
            var doc = e.GetDocument();
            if (doc != null)
            {
                _geometricMonitor?.OnDocumentChanged(doc, e);
            }
        }
        catch (Exception ex) { LogService.Error(ex, "OnDocumentChangedSentinel failed"); }
    }
    
    /// <summary>
    /// Writes a diagnostic dump of the document and session; a central-path failure is logged as a
    /// warning and the dump continues, and nothing escapes the method.
    /// </summary>
    private static void LogDocumentContext(Document doc, string source)
    {
        try
        {
            LogService.Info("=== Document context [{Source}] ===", source);
            LogService.Info("  PathName:     {P}", doc?.PathName ?? "(null)");
            LogService.Info("  Title:        {T}", doc?.Title ?? "(null)");
            LogService.Info("  IsWorkshared: {W}", doc?.IsWorkshared);

            if (doc?.IsWorkshared == true)
            {
                try
                {
                    var central = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                        doc.GetWorksharingCentralModelPath());
                    // Flags CENTRAL only when PathName equals the central path ignoring case; a
                    // local copy opened from elsewhere logs as LOCAL.
                    var isCentral = string.Equals(doc.PathName, central,
                        StringComparison.OrdinalIgnoreCase);
                    LogService.Info("  CentralPath:  {C}", central);
                    LogService.Info("  FileType:     {T}", isCentral ? "CENTRAL" : "LOCAL");
                }
                catch (Exception ex)
                {
                    LogService.Warning("  CentralPath:  (erreur: {E})", ex.Message);
                }
            }
            else
            {
                LogService.Info("  FileType:     STANDALONE (non-worksharé)");
            }

            LogService.Info("  Session.User:       {U}",
                SessionContext.CurrentUser?.Email ?? "(none)");
            LogService.Info("  Session.Role:       {R}",
                SessionContext.CurrentUser?.Role ?? "UNKNOWN");
            LogService.Info("  Session.HasProject: {P}",
                SessionContext.HasProject);
            LogService.Info("  Session.Project:    {N}",
                SessionContext.CurrentProject?.Name ?? "(none)");
        }
        catch (Exception ex)
        {
            LogService.Warning("LogDocumentContext failed: {E}", ex.Message);
        }
    }

    /// <summary>
    /// Mirror shared-lib auth into Synthesis's own CockpitInteractiveAuth:
    /// signin applies the signed-in user, signout purges the local identity.
    /// </summary>
    private void OnSharedAuthStateChanged(object? sender, System.EventArgs e)
    {
        try
        {
            // A null Auth counts as signed out, so the local identity is purged.
            if (CloudServices.Auth?.IsAuthenticated == true)
                CockpitInteractiveAuth.ApplySignedInUser();
            else
                CockpitInteractiveAuth.PurgeLocalIdentity();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Synthesis identity sync on auth state change failed");
        }
    }

    /// <summary>
    /// The auth unsubscription is guarded on its own; if a later -= throws, the panel close,
    /// context dispose, lock release and log flush are skipped, leaving the ProcessExit hook to
    /// release the lock and flush.
    /// </summary>
    public void Shutdown(UIControlledApplication app)
    {
        try
        {
            try
            {
                if (CloudServices.IsInitialized)
                {
                    CloudServices.Auth.AuthStateChanged -= OnSharedAuthStateChanged;
                }
            }
            catch { }
            app.ControlledApplication.DocumentChanged          -= DocumentChangedHandler.OnDocumentChanged;
            app.ViewActivated                                   -= DocumentChangedHandler.OnViewActivated;
            app.ControlledApplication.DocumentOpened            -= OnDocumentOpened;
            app.ControlledApplication.DocumentSynchronizingWithCentral          -= OnDocumentSynchronizingWithCentral;
            app.ControlledApplication.DocumentSynchronizedWithCentral       -= OnDocumentSynchronizedWithCentral;
            app.ControlledApplication.DocumentChanged           -= OnDocumentChangedSentinel;

            try { ClosePanel(); }
            catch (Exception ex) { LogService.Warning("Main panel close failed: {Message}", ex.Message); }
            // The panel closes before the context is disposed, and the log is flushed last so the
            // shutdown message is written.
            RevitContextService.Dispose();
            OpnService.ReleaseLock();
            LogService.Info("Synthesis Cockpit shutdown.");
            LogService.CloseAndFlush();
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OnShutdown failed");
        }
    }
    
    /// <summary>NoInlining, like WireMessageDialog: the panel type is resolved only here.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void ClosePanel() => MainPanel.CloseInstance();

    // ── CreateRibbon ──────────────────────────────────────────────────────────

    public void CreateRibbon(UIControlledApplication app, string tabName)
    {
        // A failed Initialize means no ribbon panel or buttons at all.
        if (_initFailed) return;

        string panelName = LocalizationService.GetString("Ribbon_Panel_Synthesis");
        // An empty result or the key echoed back is treated as missing and replaced by the French
        // default; the same rule is used for every label below.
        if (string.IsNullOrEmpty(panelName) || panelName == "Ribbon_Panel_Synthesis") panelName = "Synthèse";
        var panel = app.CreateRibbonPanel(tabName, panelName);

        string btnText = LocalizationService.GetString("Ribbon_Btn_Synthesis");
        if (string.IsNullOrEmpty(btnText) || btnText == "Ribbon_Btn_Synthesis") btnText = "Synthèse de réservations";

        string tooltip = LocalizationService.GetString("Ribbon_Tip_Synthesis");
        if (string.IsNullOrEmpty(tooltip) || tooltip == "Ribbon_Tip_Synthesis") tooltip = "Ouvrir la synthèse de réservations";

        // The button runs OpenPanelCommand from this assembly, and OpenPanelCommandAvailability
        // decides when it is enabled.
        var openBtnData = new PushButtonData(
            "OpenPanel",
            btnText,
            System.Reflection.Assembly.GetExecutingAssembly().Location,
            typeof(OpenPanelCommand).FullName)
        { AvailabilityClassName = typeof(OpenPanelCommandAvailability).FullName };
        openBtnData.ToolTip = tooltip;
        // Like WireMessageDialog, the images sit in their own NoInlining method so a failure to
        // load them leaves the button without icons instead of without the button.
        try { SetRibbonImages(openBtnData); }
        catch (Exception ex) { LogService.Warning("Ribbon icons not loaded: {Message}", ex.Message); }
        panel.AddItem(openBtnData);

        // The two administrative commands: project initialisation and legacy reservation migration.
        string initText = LocalizationService.GetString("Ribbon_Btn_InitializeProject");
        if (string.IsNullOrEmpty(initText) || initText == "Ribbon_Btn_InitializeProject") initText = "Initialiser le projet";
        string migrateText = LocalizationService.GetString("Ribbon_Btn_MigrateReservations");
        if (string.IsNullOrEmpty(migrateText) || migrateText == "Ribbon_Btn_MigrateReservations") migrateText = "Migrer les réservations";
        // Unlike the open button, these two have no tooltip, icon or availability class.
        panel.AddItem(new PushButtonData("InitializeProject", initText,
            System.Reflection.Assembly.GetExecutingAssembly().Location, typeof(InitializeProjectCommand).FullName));
        panel.AddItem(new PushButtonData("MigrateLegacyReservations", migrateText,
            System.Reflection.Assembly.GetExecutingAssembly().Location, typeof(MigrateLegacyReservationsCommand).FullName));
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SetRibbonImages(PushButtonData openBtnData)
    {
        // Both icons load from this assembly's pack resources; a failure propagates to
        // CreateRibbon, which logs it and still adds the button.
        openBtnData.Image = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/SynthesisCockpit;component/Resources/Icons/RibbonIcon16.png"));
        openBtnData.LargeImage = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/SynthesisCockpit;component/Resources/Icons/RibbonIcon32.png"));
    }

    /// <summary>
    /// Returns true, so the license gate in Initialize never stops startup.
    /// </summary>
    private static bool ValidateLicense() => true;
}
