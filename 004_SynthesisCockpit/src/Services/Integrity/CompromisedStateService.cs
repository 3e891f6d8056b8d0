/*
 * Puts the open project into a compromised state and lets a SYN user lift it. Trigger always logs,
 * audits, raises a sentinel alert and fires CompromisedChanged. It fills the model's
 * CompromisedState and persists it only when the model is not already compromised, so later
 * triggers leave the recorded reason and time alone until Resolve clears the flag. Resolve checks
 * role and comment, lifts write protection, writes the resolution into memory and the .opn file,
 * then signals severity None. The static CompromisedChanged event is shared by all instances, and
 * IsCompromised reads the flag straight from the current model.
 */
using System;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Integrity
{
    /// <summary>
    /// Gère l'état de compromission du projet.
    /// Déclenché quand une intrusion est détectée.
    /// Une fois compromis, reste compromis tant que le Syndic ne résout pas.
    /// </summary>
    public class CompromisedStateService
    {
        public static event Action<bool> CompromisedChanged;

        public void Trigger(string reason, string detail, SentinelSeverity severity = SentinelSeverity.Red)
        {
            try
            {
                // A signature mismatch, compared ignoring case, also turns on write protection
                // before anything is saved. The later PersistIncident save may then be refused
                // with OpnWriteProtectedException, which is only logged there.
                if (string.Equals(reason, "SignatureMismatch", StringComparison.OrdinalIgnoreCase))
                    OpnService.EnableWriteProtection(detail);

                LogService.Warning("SENTINEL {Severity}: {Reason} — {Detail}", severity, reason, detail);

                Services.Audit.AuditService.Instance.LogSentinelCapture(
                    Services.Authority.RoleResolver.CurrentUserId(),
                    null,
                    $"[{severity}] {reason}: {detail}");

                var model = ViewModels.MainViewModel.Instance?.CurrentModel;
                if (model != null)
                {
                    // Creates the state object on first use, so the flag check below never sees
                    // null.
                    model.Compromised ??= new CompromisedState();

                    // Only the first trigger records reason, detail, severity and time and saves
                    // them. While the model is already compromised, these fields keep the earliest
                    // incident.
                    if (!model.Compromised.IsCompromised)
                    {
                        model.Compromised.IsCompromised  = true;
                        model.Compromised.TriggeredAt    = DateTime.UtcNow;
                        model.Compromised.TriggerReason  = reason;
                        model.Compromised.TriggerDetail  = detail;
                        model.Compromised.Severity       = severity.ToOpnString();

                        PersistIncident(model, reason, detail, severity);
                    }
                }

                SentinelAlerts.Raise(severity, reason, detail);

                // Subscriber exceptions are swallowed, so a failing handler is not logged as a
                // Trigger failure after the alert has already been raised.
                try { CompromisedChanged?.Invoke(true); } catch { }
            }
            catch (Exception ex)
            {
                // Trigger never throws: any failure, including one from audit or alert calls, is
                // only logged, and the remaining steps are skipped.
                LogService.Error(ex, "CompromisedStateService.Trigger failed");
            }
        }

        /// <summary>
        /// Résout l'état compromis — SYN uniquement.
        /// </summary>
        public void Resolve(string comment)
        {
            try
            {
                // The role check runs first, so a non-SYN caller changes nothing, not even write
                // protection.
                if (Services.Authority.RoleResolver.Resolve() != Models.ProjectRole.SYN)
                    throw new InvalidOperationException("Only SYN can acknowledge a critical integrity incident.");

                if (string.IsNullOrWhiteSpace(comment))
                    throw new ArgumentException("Acknowledgement comment is mandatory.");

                OpnService.DisableWriteProtection(); // niveau 2 : ack SYN = autorisation explicite de sauver

                var model = ViewModels.MainViewModel.Instance?.CurrentModel;
                if (model?.Compromised != null)
                {
                    // Time and user id are taken once and captured by the save delegate, so the
                    // in-memory and the saved resolution carry identical values.
                    var resolvedAt  = DateTime.UtcNow;
                    var resolvedBy  = Services.Authority.RoleResolver.CurrentUserId();

                    model.Compromised.IsCompromised      = false;
                    model.Compromised.ResolvedAt         = resolvedAt;
                    model.Compromised.ResolvedByUserId   = resolvedBy;
                    model.Compromised.ResolutionComment  = comment;

                    var path = OpnService.CurrentPath;
                    if (!string.IsNullOrEmpty(path))
                        OpnService.TrySaveTargeted(path, model, m =>
                        {
                            // The delegate repeats the in-memory changes on the model
                            // TrySaveTargeted passes it and adds a SENTINEL_ACK journal entry
                            // carrying the comment. Without a current path the resolution stays in
                            // memory only.
                            m.Compromised ??= new CompromisedState();
                            m.Compromised.IsCompromised     = false;
                            m.Compromised.ResolvedAt        = resolvedAt;
                            m.Compromised.ResolvedByUserId  = resolvedBy;
                            m.Compromised.ResolutionComment = comment;
                            m.Journal.Add(JournalService.BuildSystemEntry("SENTINEL_ACK", resolvedBy,
                                new System.Collections.Generic.Dictionary<string, object> { ["comment"] = comment }));
                        });
                }

                LogService.Info("SENTINEL ACK by SYN: {Comment}", comment);

                Services.Audit.AuditService.Instance.LogSentinelCapture(
                    Services.Authority.RoleResolver.CurrentUserId(),
                    null,
                    "[SENTINEL ACK] SYN: " + comment);

                // Severity None, with an empty reason and a null detail, is signalled after a
                // successful acknowledgement.
                SentinelAlerts.Raise(SentinelSeverity.None, string.Empty, null);

                try { CompromisedChanged?.Invoke(false); } catch { }
            }
            catch (Exception ex)
            {
                // Unlike Trigger, failures are logged and rethrown, so the caller sees a refused
                // role, a missing comment or a failed step.
                LogService.Error(ex, "CompromisedStateService.Resolve failed");
                throw;
            }
        }

        public bool IsCompromised
        {
            get
            {
                // True only when a model is loaded, has a CompromisedState and its flag is set. A
                // null anywhere in the chain, or an exception, reads as false.
                try { return ViewModels.MainViewModel.Instance?.CurrentModel?.Compromised?.IsCompromised == true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Persiste l'incident dans le .opn via TrySaveTargeted.
        /// </summary>
        private static void PersistIncident(OpeningModel model, string reason, string detail, SentinelSeverity severity)
        {
            try
            {
                var path = OpnService.CurrentPath;
                if (string.IsNullOrEmpty(path)) return;

                // Reuses the timestamp Trigger just set so the file matches memory. Compromised is
                // non-null here because Trigger created it.
                var triggeredAt  = model.Compromised!.TriggeredAt;

                OpnService.TrySaveTargeted(path, model, m =>
                {
                    m.Compromised ??= new CompromisedState();
                    m.Compromised.IsCompromised = true;
                    m.Compromised.TriggeredAt   = triggeredAt;
                    m.Compromised.TriggerReason = reason;
                    m.Compromised.TriggerDetail = detail;
                    m.Compromised.Severity      = severity.ToOpnString();
                    m.Journal.Add(JournalService.BuildSystemEntry("SENTINEL_INCIDENT", "projet", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["severity"] = severity.ToOpnString(),
                        ["author"]   = "inconnu", // le Trigger n'embarque pas l'auteur, seulement (reason, detail)
                        ["reason"]   = reason,
                        ["detail"]   = detail,
                    }));
                });
            }
            catch (OpnWriteProtectedException)
            {
                // Happens after a SignatureMismatch trigger, which enables write protection first.
                // It is logged as info rather than as an error.
                LogService.Info("CompromisedStateService: incident non persisté (protection d'écriture active).");
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CompromisedStateService.PersistIncident failed");
            }
        }
    }
}
