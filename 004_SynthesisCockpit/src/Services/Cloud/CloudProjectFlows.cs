using System;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services.Auth;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Cloud project create / open flows. Each flow runs on the WPF dispatcher: ensures a
    /// cloud sign-in (<see cref="CockpitInteractiveAuth"/>), reads the active Revit document via
    /// <see cref="RevitContextService.InvokeOnRevitThread"/>, opens <see cref="NewProjectDialog"/>
    /// with name/number/address (Create only), and persists / loads via
    /// <see cref="CloudProjectLoader"/> on a background task.
    /// </summary>
    internal static class CloudProjectFlows
    {
        /// <summary>
        /// Entry point for the Create flow. The work is queued on the WPF dispatcher, so the method
        /// returns at once. Exceptions thrown inside the queued work are not caught by this try;
        /// only a failure to queue is logged here.
        /// </summary>
        public static void CreateProject(Action onLoaded = null)
        {
            try
            {
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    // Without a signed-in identity nothing else runs. The Revit document is not
                    // read and no dialog is opened.
                    if (!EnsureSignedIn()) return;
                    // Revit API objects can only be read on the Revit thread. The dialog has to be
                    // shown on the WPF thread, so there are two hops: read on the Revit thread,
                    // then dispatch back.
                    RevitContextService.InvokeOnRevitThread(uiapp =>
                    {
                        // The active document may be null when no model is open. The reader is
                        // given null in that case and still returns the three values used to
                        // prefill the dialog.
                        var (name, number, address) =
                            RevitProjectInfoReader.Read(uiapp.ActiveUIDocument?.Document);
                        RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                            ShowNewProjectDialog(name, number, address, onLoaded)));
                    });
                }));
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CloudProjectFlows.CreateProject failed");
            }
        }

        /// <summary>
        /// Runs on the WPF dispatcher. It shows the dialog modally, then starts the creation in the
        /// background so the UI thread is not blocked by the network calls.
        /// </summary>
        private static void ShowNewProjectDialog(string revitName, string revitNumber, string revitAddress, Action onLoaded)
        {
            try
            {
                var dialog = new NewProjectDialog(revitName, revitNumber, revitAddress);
                dialog.ShowDialog();
                // DialogResult is a nullable bool. Closing the window without validating leaves it
                // false or null, and both cancel the flow.
                if (dialog.DialogResult != true) return;
                var request = new CreateProjectRequest
                {
                    Name = dialog.ProjectBlock?.Name ?? string.Empty,
                    Code = dialog.ProjectBlock?.Code,
                    OpnPath = dialog.SavePath,
                    WorksetName = dialog.WorksetName ?? "ELTELOR_OPENINGS",
                    SynCompany = dialog.ProjectBlock?.SynCompany,
                    Users = dialog.Users ?? new(),
                    Lots = dialog.Lots ?? new()
                };
                // Fire-and-forget. Every failure has to be caught inside the task, because nothing
                // observes the discarded Task.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var projectId = await CloudProjectLoader.CreateAsync(request).ConfigureAwait(false);
                        RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                        {
                            // A null id means CreateAsync stopped before any lot was pushed.
                            // LastError carries the API error code.
                            if (projectId == null)
                            {
                                LogService.Warning("CreateProject: création cloud échouée — {Error}",
                                    CloudProjectLoader.LastError);
                                Lordador.UI.Controls.MessageDialog.Error(string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Msg_ErrorCreateProject"), CloudProjectLoader.LastError), "Lordador Synthesis");
                                return;
                            }
                            // Lie le document actif au projet cloud créé.
                            BindProjectEventHandler.Instance.Raise(projectId, bound =>
                            {
                                if (!bound)
                                    LogService.Warning("CreateProject: document non lié (aucun document actif ?) — liaison possible plus tard");
                            });
                            // Chargement du projet fraîchement créé.
                            _ = System.Threading.Tasks.Task.Run(async () =>
                            {
                                try
                                {
                                    var loaded = await CloudProjectLoader.LoadAsync(projectId).ConfigureAwait(false);
                                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                                    {
                                        if (!loaded)
                                        {
                                            Lordador.UI.Controls.MessageDialog.Warning("Le projet a été créé mais son chargement a échoué : " + CloudProjectLoader.LastError, "Lordador Synthesis");
                                        }
                                        else if (CloudProjectLoader.FailedLots != null && CloudProjectLoader.FailedLots.Count > 0)
                                        {
                                            Lordador.UI.Controls.MessageDialog.Warning("Projet créé, mais lot(s) non créés : " + string.Join(", ", CloudProjectLoader.FailedLots) + ". Vous pourrez les ajouter plus tard.", "Lordador Synthesis");
                                        }
                                        // onLoaded runs even when the load failed or some lots
                                        // were not created, since the project itself exists. In
                                        // the exception path below it is never called.
                                        onLoaded?.Invoke();
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error(ex, "CreateProject: chargement post-création échoué (exception)");
                                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                                        ShowError("Le projet a été créé mais son chargement a échoué : " + ex.Message)));
                                }
                            });
                        }));
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "CreateProject: création cloud échouée (exception)");
                        RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                            Lordador.UI.Controls.MessageDialog.Error(string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Msg_ErrorCreateProject"), ex.Message), "Lordador Synthesis")));
                    }
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CloudProjectFlows.ShowNewProjectDialog failed");
            }
        }

        // ===================================================================
        // Ouvrir / choisir un projet cloud
        // ===================================================================

        /// <summary>
        /// Ouvre un projet cloud choisi : lie le document actif au projet (handler ExternalEvent)
        /// puis charge le modèle en arrière-plan et appelle <paramref name="onLoaded"/>. Si le document
        /// est déjà lié à un autre projet, l'utilisateur doit d'abord confirmer le changement.
        /// </summary>
        public static void OpenChosenProject(string projectId, string projectName, Action onLoaded = null)
        {
            try
            {
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    if (string.IsNullOrEmpty(projectId)) return;
                    if (!EnsureSignedIn()) return;

                    // Document déjà lié à un AUTRE projet cloud : on le lit via le thread Revit puis,
                    // s'il diffère du projet choisi, on demande confirmation — cf. ConfirmRebind ci-dessous.
                    ResolveBoundProjectId(boundId =>
                    {
                        // Confirmation is asked only when the document is already bound to a
                        // different project. The ids are compared ignoring case. An unbound
                        // document, or one bound to the same project, goes straight to bind and
                        // load.
                        if (!string.IsNullOrEmpty(boundId) &&
                            !string.Equals(boundId, projectId, StringComparison.OrdinalIgnoreCase))
                        {
                            ConfirmRebind(boundId, projectId, projectName, confirmed =>
                            {
                                if (!confirmed)
                                {
                                    LogService.Debug("OpenChosenProject: rebind refusé par l'utilisateur ({Bound} → {Chosen})",
                                        boundId, projectId);
                                    return;
                                }
                                BindAndLoad(projectId, onLoaded);
                            });
                            // This return stops the direct BindAndLoad below from also running.
                            // Without it the project would be bound before the user answered.
                            return;
                        }
                        BindAndLoad(projectId, onLoaded);
                    });
                }));
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CloudProjectFlows.OpenChosenProject failed");
            }
        }

        /// <summary>
        /// Lit le projectId auquel le document Revit actif est lié
        /// (<c>ProjectBindingService.TryGetProjectId</c>) via
        /// <see cref="RevitContextService.InvokeOnRevitThread"/>. <paramref name="onResolved"/> reçoit
        /// <c>null</c> s'il n'y a pas de document actif, si le document n'est pas lié à un projet cloud,
        /// ou en cas d'erreur — callback sur le dispatcher WPF.
        /// </summary>
        internal static void ResolveBoundProjectId(Action<string> onResolved)
        {
            if (!RevitContextService.IsReady)
            {
                onResolved?.Invoke(null);
                return;
            }
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                string boundId = null;
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        // A false return from TryGetProjectId is not checked. boundId keeps
                        // whatever the out parameter holds.
                        ProjectBindingService.TryGetProjectId(doc, out boundId);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ResolveBoundProjectId failed");
                }
                // The callback is always marshalled back, even after an exception, so callers are
                // always answered.
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() => onResolved?.Invoke(boundId)));
            });
        }

        /// <summary>
        /// Lit le projectId lié ET le chemin du document actif en une seule passe sur le thread Revit.
        /// <paramref name="onResolved"/> reçoit <c>(null, null)</c> s'il n'y a pas de document actif ou
        /// en cas d'erreur ; chemin vide s'il s'agit d'un document non encore enregistré. Callback sur
        /// le dispatcher WPF.
        /// </summary>
        internal static void ResolveBoundProjectPath(Action<string, string> onResolved)
        {
            if (!RevitContextService.IsReady)
            {
                onResolved?.Invoke(null, null);
                return;
            }
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                string boundId = null;
                string path = null;
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        ProjectBindingService.TryGetProjectId(doc, out boundId);
                        // Revit's PathName is empty for a document that has never been saved, so a
                        // non-null empty path still means a document is open.
                        path = doc.PathName;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ResolveBoundProjectPath failed");
                }
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() => onResolved?.Invoke(boundId, path)));
            });
        }

        /// <summary>
        /// Confirmation d'un rebind vers un AUTRE projet que celui auquel le document est déjà lié.
        /// Le projet lié est identifié par son NOM, résolu via <c>GetProjectAsync(boundId)</c> en
        /// arrière-plan avec repli sur l'id. Le dialogue s'affiche sur le dispatcher WPF.
        /// <paramref name="onDecision"/> reçoit <c>true</c> (lier au projet choisi) ou <c>false</c> (annuler).
        /// </summary>
        private static void ConfirmRebind(string boundId, string chosenId, string chosenName, Action<bool> onDecision)
        {
            // The name lookup is a network call, so it runs off the UI thread. The dialog is then
            // shown on the dispatcher.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Fallback display value. If the lookup fails or returns a blank name, the dialog
                // shows the raw id.
                var boundName = boundId;
                try
                {
                    var boundResult = await CloudServices.Api.GetProjectAsync(boundId).ConfigureAwait(false);
                    if (boundResult.Ok && !string.IsNullOrWhiteSpace(boundResult.Value?.Project?.Name))
                    {
                        boundName = boundResult.Value.Project.Name;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warning("ConfirmRebind: résolution du nom du projet lié échouée ({Message}) — repli sur l'id", ex.Message);
                }

                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var message = string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Bind_MismatchBody"), boundName, chosenName ?? chosenId);
                        var title = Lordador.UI.Helpers.LocalizationService.GetString("Bind_MismatchTitle");
                        var confirmed = Lordador.UI.Controls.MessageDialog.Confirm(message, title);
                        onDecision?.Invoke(confirmed);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "ConfirmRebind: affichage échoué");
                        // If the dialog itself fails, the answer is treated as a refusal, so the
                        // rebind never happens without a visible confirmation.
                        onDecision?.Invoke(false);
                    }
                }));
            });
        }

        /// <summary>
        /// Lie le document actif à <paramref name="projectId"/> (handler ExternalEvent) puis lance le
        /// chargement du modèle en arrière-plan (<c>Task.Run</c>).
        /// </summary>
        private static void BindAndLoad(string projectId, Action onLoaded)
        {
            // The bind is raised and the load starts without waiting for it. The two run
            // independently, and a failed bind does not stop the load.
            BindProjectEventHandler.Instance.Raise(projectId, bound =>
            {
                if (!bound)
                {
                    LogService.Warning("OpenProject: document non lié (aucun document actif ?) — liaison possible plus tard");
                }
            });

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                bool loaded;
                try
                {
                    loaded = await CloudProjectLoader.LoadAsync(projectId).ConfigureAwait(false);
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                    {
                        if (!loaded)
                        {
                            // An account switch during the load is a normal cancellation, not an
                            // error. It is logged without a dialog, and onLoaded is not called.
                            if (CloudProjectLoader.LastError == CloudProjectLoader.SessionChangedError)
                            {
                                LogService.Info("OpenProject: chargement abandonné — le compte connecté a changé en cours de route");
                                return;
                            }
                            ShowError(string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Msg_ErrorLoadProject"), CloudProjectLoader.LastError));
                            return;
                        }
                        onLoaded?.Invoke();
                    }));
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "OpenProject: chargement échoué (exception)");
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                        ShowError(string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Msg_ErrorLoadProject"), ex.Message))));
                }
            });
        }

        /// <summary>
        /// Returns true only when the shared auth service reports an authenticated user, either
        /// already or after the modal sign-in window closes. Any exception counts as not signed in.
        /// </summary>
        private static bool EnsureSignedIn()
        {
            try
            {
                if (CloudServices.Auth?.IsAuthenticated == true) return true;
                // Interactive sign-in popup; the result is read back from the shared auth service.
                CockpitInteractiveAuth.ShowSignIn(null);
                return CloudServices.Auth?.IsAuthenticated == true;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CloudProjectFlows.EnsureSignedIn failed");
                return false;
            }
        }

        internal static void ShowError(string message)
        {
            LogService.Warning("CloudProjectFlows cloud error: {Message}", message);
            Lordador.UI.Controls.MessageDialog.Error(message, "Lordador Synthesis");
        }

        /// <summary>
        /// Translates a cloud/validation error code (API or local) into a localized user-facing
        /// message. Codes are looked up in the string catalog (keys
        /// <c>SynErr_&lt;CodeReadable&gt;</c>). Unknown codes fall back to a generic message
        /// that includes the code.
        /// </summary>
        internal static string MapCloudError(string code)
        {
            switch (code)
            {
                case "reservation_locked": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_ReservationLocked");
                case "forbidden_role": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_ForbiddenRole");
                case "forbidden_lot": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_ForbiddenLot");
                case "wrong_author_document": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_WrongAuthorDocument");
                case "not_a_member": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_NotAMember");
                case "no_cloud_project": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_NoCloudProject");
                case "network": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_Network");
                case "not_locked": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_NotLocked");
                case "invalid_type": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_InvalidType");
                case "request_already_decided": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_RequestAlreadyDecided");
                case "request_not_found": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_RequestNotFound");
                case "reservation_not_found": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_ReservationNotFound");
                case "not_yet_synchronized": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_NotYetSynchronized");
                case "comment_required": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_CommentRequired");
                case "bad_action": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_BadAction");
                case "forbidden_key": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_ForbiddenKey");
                // Attachments.
                case "bad_attachments": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_BadAttachments");
                case "attachment_missing": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_AttachmentMissing");
                case "attachment_too_large": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_AttachmentTooLarge");
                case "too_many_attachments": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_TooManyAttachments");
                // Local validation before network.
                case "lot_required": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_LotRequired");
                case "unknown_lot": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_UnknownLot");
                case "invalid_name": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_InvalidName");
                case "invalid_size": return Lordador.UI.Helpers.LocalizationService.GetString("SynErr_InvalidSize");
                default:
                    // The SynErr_Generic format is localized too: a catalog entry without a
                    // {0} placeholder must not crash the flow.
                    var generic = Lordador.UI.Helpers.LocalizationService.GetString("SynErr_Generic");
                    string genericMessage;
                    // A null code is replaced by the localized "unknown" text before formatting.
                    try { genericMessage = string.Format(generic, code ?? Lordador.UI.Helpers.LocalizationService.GetString("SynErr_Unknown")); }
                    catch (FormatException) { genericMessage = generic; }
                    return genericMessage;
            }
        }
    }
}
