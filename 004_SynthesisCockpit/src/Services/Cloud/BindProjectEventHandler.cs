using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// ExternalEvent one-shot : lie le document actif au projet cloud
    /// (project_id). Le résultat est transmis à l'appelant via un rappel.
    /// </summary>
    internal sealed class BindProjectEventHandler : IExternalEventHandler
    {
        public static BindProjectEventHandler Instance { get; private set; }

        private ExternalEvent _event;
        private string _projectId;
        private Action<bool> _onDone;
        private readonly object _gate = new object();

        public static void Register()
        {
            Instance = new BindProjectEventHandler();
            // Register must run before Raise, since Raise uses _event without a null check.
            Instance._event = ExternalEvent.Create(Instance);
        }

        public void Raise(string projectId, Action<bool> onDone)
        {
            // A new Raise replaces any request still pending; the replaced caller is told false so
            // it never waits forever.
            Action<bool> stale;
            lock (_gate)
            {
                // SOUS LE VERROU : lu sous _gate, jamais à l'extérieur (torn-read).
                stale = _onDone;
                _projectId = projectId;
                _onDone = onDone;
            }
            if (stale != null)
            {
                Log.Warning("BindProject: overlapping Raise — previous request's callback resolved as failed");
                // The stale callback runs outside the lock, so it may itself call Raise without
                // deadlocking.
                stale(false);
            }
            _event.Raise();
        }

        /// <summary>
        /// Sign-out pendant un Bind en vol : le pending est purgé et son
        /// rappel résolu en "échec" sur le thread appelant.
        /// </summary>
        public void Cancel()
        {
            Action<bool> stale;
            lock (_gate)
            {
                // Nothing pending means nothing to resolve, so no log and no callback.
                if (_projectId == null && _onDone == null) return;
                stale = _onDone;                           // SOUS LE VERROU : lu sous _gate, jamais à l'extérieur
                _projectId = null;
                _onDone = null;
            }
            Log.Information("BindProject: pending bind cancelled (sign-out)");
            try { stale?.Invoke(false); }
            catch (Exception ex) { Log.Warning(ex, "BindProject cancel callback failed"); }
        }

        public void Execute(UIApplication app)
        {
            var ok = false;
            string pid;
            lock (_gate)
            {
                pid = _projectId;
                // Clearing the id here makes a second Execute for the same request do nothing and
                // report false.
                _projectId = null;
                // _onDone n'est PAS consommé ici : la résolution dans le finally
                // doit se faire hors verrou, et lire le champ à ce moment-là
                // laisserait une fenêtre de ruée où le rappel d'un appelant
                // suivant serait résolu en son nom.
            }

            try
            {
                var doc = app.ActiveUIDocument?.Document;
                // With no active document or no id (for instance after Cancel), ok stays false and
                // the callback reports failure.
                if (doc != null && !string.IsNullOrEmpty(pid))
                {
                    // Sur un document déjà lié à ce même projet, RIEN n'est
                    // réécrit et aucun propriétaire n'est revendiqué.
                    if (ProjectBindingService.TryGetProjectId(doc, out var existing)
                        && string.Equals(existing, pid, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Information("BindProject: {Doc} déjà lié à {Project} — ni réécriture ni revendication de propriétaire", doc.Title, pid);
                    }
                    else
                    {
                        ProjectBindingService.SetProjectId(doc, pid);
                        DocumentOwnershipService.MarkJustBound(doc, pid);
                    }
                    // Already-bound and newly-bound both count as success.
                    ok = true;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                Log.Error(aex, "Bind project failed (Revit)");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Bind project failed");
            }
            finally
            {
                // Le rappel est démarré HORS du verrou (anti-deadlock callback
                // synchrone → Raise).
                Action<bool> done;
                lock (_gate)
                {
                    // The callback is read at the end, so a Raise during execution has its own
                    // callback resolved here with this run's result.
                    done = _onDone;
                    _onDone = null;
                }
                done?.Invoke(ok);
            }
        }

        public string GetName() => "Lordador.Synthesis.BindProject";
    }
}
