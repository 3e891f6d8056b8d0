/*
 * Drives the alert banner for integrity, structural and orphan warnings, fed by three static event
 * sources: SentinelAlerts, CompromisedStateService and DocumentOwnershipService. Alert and
 * compromised-state events are posted to RevitContextService.WpfDispatch before they touch bound
 * properties, and the constructor syncs once with the current compromised state. Severity and
 * OrphanCount are the only state behind visibility, title, colours and command availability, so
 * their setters re-announce every dependent property. Quarantine runs on the Revit thread, then
 * posts the remaining orphan count back through the dispatcher.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using Autodesk.Revit.UI;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Integrity;
using SynthesisCockpit.Views;
using System;
using System.Windows;
using System.Windows.Input;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// Bandeau d'alerte Sentinelle — rouge sécurité / corail structurel / doré photo.
    /// </summary>
    public class CompromisedBannerViewModel : ViewModelBase
    {
        /// <summary>
        /// Points to the most recently constructed banner; each constructor call overwrites it.
        /// </summary>
        public static CompromisedBannerViewModel Instance { get; private set; }

        private readonly CompromisedStateService _compromised;
        private string _message = string.Empty;
        private string _detail = string.Empty;
        private SentinelSeverity _severity;
        private int _orphanCount;

        public SentinelSeverity Severity
        {
            get => _severity;
            private set
            {
                // Dependent notifications fire only when Set reports a change, so assigning the
                // same severity twice raises nothing extra.
                if (Set(ref _severity, value))
                {
                    OnPropertyChanged(nameof(IsVisible));
                    OnPropertyChanged(nameof(IsRed));
                    OnPropertyChanged(nameof(CanAcknowledge));
                    OnPropertyChanged(nameof(CanDismiss));
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(AccentColor));
                    OnPropertyChanged(nameof(BannerBackground));
                }
            }
        }

        public string Message { get => _message; private set => Set(ref _message, value); }
        public string Detail  { get => _detail;  private set => Set(ref _detail,  value); }

        public int OrphanCount
        {
            get => _orphanCount;
            private set
            {
                // OrphanCount feeds visibility, the orphan title and dismissal, so those are
                // re-announced along with the quarantine flags.
                if (Set(ref _orphanCount, value))
                {
                    OnPropertyChanged(nameof(IsVisible));
                    OnPropertyChanged(nameof(CanQuarantine));
                    OnPropertyChanged(nameof(CanQuarantineNow));
                    OnPropertyChanged(nameof(HasOrphans));
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(CanDismiss));
                }
            }
        }

        /// <summary>
        /// Relies on enum ordering: anything from Amber upward shows the banner, and so does any
        /// orphan. For example, severity None with 3 orphans still shows it.
        /// </summary>
        public bool IsVisible => _severity >= SentinelSeverity.Amber || _orphanCount > 0;

        public bool IsRed => _severity == SentinelSeverity.Red;

        public bool HasOrphans => _orphanCount > 0;

        /// <summary>Acquittement d'intégrité : réservé au rôle SYN.</summary>
        public bool CanAcknowledge => IsRed && RoleResolver.Resolve() == ProjectRole.SYN;

        /// <summary>
        /// A Red banner cannot be dismissed. It clears only through a None alert, or through
        /// SyncFromModel when the compromised state goes inactive.
        /// </summary>
        public bool CanDismiss => IsVisible && !IsRed;

        /// <summary>Quarantaine (SYN) disponible dès qu'il y a des orphelins.</summary>
        public bool CanQuarantine => _orphanCount > 0 && RoleResolver.Resolve() == ProjectRole.SYN;

        /// <summary>Quarantaine réellement cliquable = rôle SYN + écriture non bloquée par la propriété de la maquette.</summary>
        public bool CanQuarantineNow => CanQuarantine && !QuarantineBlockedByOwnership;

        /// <summary>true si la quarantaine est interdite par la propriété de la maquette ouverte.
        /// Le bandeau reste affiché — seule l'écriture est coupée.</summary>
        public bool QuarantineBlockedByOwnership => DocumentOwnershipService.BlocksActiveWrites;

        public string QuarantineBlockedTooltip => DocumentOwnershipService.ActiveBlockedTooltip;

        public string Title
        {
            get
            {
                // A severity title always wins; the orphan message is formatted with the count
                // only when no named severity is set, and with no orphans the title is empty.
                switch (_severity)
                {
                    case SentinelSeverity.Red:   return LocalizationService.GetString("Sentinel_RedTitle");
                    case SentinelSeverity.Coral: return LocalizationService.GetString("Sentinel_CoralTitle");
                    case SentinelSeverity.Amber: return LocalizationService.GetString("Sentinel_AmberTitle");
                    default:                     return _orphanCount > 0
                        ? string.Format(LocalizationService.GetString("Sentinel_OrphanMsg"), _orphanCount)
                        : string.Empty;
                }
            }
        }

        public string AccentColor
        {
            get
            {
                switch (_severity)
                {
                    case SentinelSeverity.Red:   return "#E24B4A";
                    case SentinelSeverity.Coral: return "#FF6B4A";
                    case SentinelSeverity.Amber: return "#F59E0B";
                    default:                     return "#F59E0B";
                }
            }
        }

        public string BannerBackground
        {
            get
            {
                switch (_severity)
                {
                    case SentinelSeverity.Red:   return "#1AE24B4A";
                    case SentinelSeverity.Coral: return "#1AFF6B4A";
                    case SentinelSeverity.Amber: return "#1AF59E0B";
                    default:                     return "#1AF59E0B";
                }
            }
        }

        public ICommand AcknowledgeCommand { get; }
        public ICommand DismissCommand { get; }
        public ICommand QuarantineCommand { get; }

        public CompromisedBannerViewModel(CompromisedStateService compromisedStateService)
        {
            // Resolve is called on this service during acknowledgement, so a null service is
            // rejected up front.
            _compromised = compromisedStateService ?? throw new ArgumentNullException(nameof(compromisedStateService));
            Instance = this;

            // Each can-execute predicate reads a computed property, so buttons follow role,
            // severity and ownership only when WPF re-queries commands.
            AcknowledgeCommand = new RelayCommand(ExecuteAcknowledge, () => CanAcknowledge);
            DismissCommand = new RelayCommand(ExecuteDismiss, () => CanDismiss);
            QuarantineCommand = new RelayCommand(ExecuteQuarantine, () => CanQuarantineNow);

            // An ownership decision affects only the quarantine availability and its tooltip, so
            // only those are re-announced before asking WPF to re-query commands.
            DocumentOwnershipService.ActiveDecisionChanged += (_, __) =>
            {
                try
                {
                    OnPropertyChanged(nameof(CanQuarantineNow));
                    OnPropertyChanged(nameof(QuarantineBlockedByOwnership));
                    OnPropertyChanged(nameof(QuarantineBlockedTooltip));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
                catch (Exception ex) { LogService.Error(ex, "CompromisedBannerViewModel: ownership change handler failed"); }
            };

            // The tooltip text comes from DocumentOwnershipService, which may depend on culture,
            // so it is re-read when the culture changes.
            LocalizationService.CultureChanged += (_, __) =>
            {
                try
                {
                    OnPropertyChanged(nameof(QuarantineBlockedTooltip));
                }
                catch (Exception ex) { LogService.Error(ex, "CompromisedBannerViewModel: culture change handler failed"); }
            };

            SentinelAlerts.Raised += (severity, message, detail) =>
            {
                // BeginInvoke queues the update on the WPF dispatcher asynchronously, so property
                // changes and notifications happen there rather than on the raising thread.
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() => OnAlertRaised(severity, message, detail)));
            };

            SentinelAlerts.OrphansDetected += (count, detail) =>
            {
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    OrphanCount = count;
                    // Orphan detail only fills an empty Detail, so it never overwrites the detail
                    // text of an alert already showing.
                    if (string.IsNullOrEmpty(Detail))
                        Detail = detail;
                }));
            };

            CompromisedStateService.CompromisedChanged += active =>
            {
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() => SyncFromModel(active)));
            };

            // Initial sync, so a model that is already compromised shows the banner without
            // waiting for an event.
            SyncFromModel(_compromised.IsCompromised);
        }

        private void OnAlertRaised(SentinelSeverity severity, string message, string detail)
        {
            // None acts as a full reset whatever severity is currently shown.
            if (severity == SentinelSeverity.None)
            {
                Severity = SentinelSeverity.None;
                Message = string.Empty;
                Detail = string.Empty;
                return;
            }

            // A lower-valued severity is dropped while a higher one is showing. An equal or higher
            // one replaces the message and detail.
            if (severity < _severity)
                return;

            Severity = severity;
            Message = message;
            Detail = detail;
        }

        private void SyncFromModel(bool isCompromisedActive)
        {
            try
            {
                // Reads the compromised record from the main view model; every step is
                // null-tolerant, so a missing model simply takes the else path.
                var c = MainViewModel.Instance?.CurrentModel?.Compromised;
                if (isCompromisedActive && c?.IsCompromised == true)
                {
                    var parsed = SentinelSeverityExtensions.FromOpnString(c.Severity);
                    // An unparsed or None severity on a compromised model is shown as Red, so a
                    // compromised state is never shown as harmless.
                    Severity = parsed == SentinelSeverity.None ? SentinelSeverity.Red : parsed;
                    Message = c.TriggerReason ?? string.Empty;
                    Detail = c.TriggerDetail ?? string.Empty;
                }
                else if (!isCompromisedActive && IsRed)
                {
                    Severity = SentinelSeverity.None;
                    Message = string.Empty;
                    Detail = string.Empty;
                }

                // The role can change independently of severity, so role-dependent flags are
                // re-announced on every sync, whichever branch ran.
                OnPropertyChanged(nameof(CanAcknowledge));
                OnPropertyChanged(nameof(CanQuarantine));
                OnPropertyChanged(nameof(CanQuarantineNow));
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CompromisedBannerViewModel.SyncFromModel failed");
            }
        }

        private void ExecuteAcknowledge()
        {
            try
            {
                var dlg = new RejectionCommentDialog();
                // Cancelling, or entering a blank comment, aborts without resolving; Resolve only
                // ever receives a non-blank comment.
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Comment))
                    return;

                _compromised.Resolve(dlg.Comment);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CompromisedBannerViewModel.ExecuteAcknowledge failed");
                // The failure is logged and also shown to the user, so a failed acknowledgement is
                // not silent.
                MessageDialog.Warning(ex.Message, LocalizationService.GetString("Msg_ErrorCompromisedTitle"), null);
            }
        }

        private void ExecuteDismiss()
        {
            // Clears alert and orphans together, which hides the banner since IsVisible needs a
            // severity or orphans.
            Severity = SentinelSeverity.None;
            Message = string.Empty;
            Detail = string.Empty;
            OrphanCount = 0;
        }

        private void ExecuteQuarantine()
        {
            try
            {
                // Document access must happen on the Revit thread. Ownership is checked again
                // there against the actual active document, because the can-execute result may be
                // stale by then.
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    var doc = uiapp.ActiveUIDocument?.Document;
                    if (DocumentOwnershipService.BlocksPluginWrites(doc))
                    {
                        LogService.Warning("Quarantaine refusée : maquette d'un autre lot ou propriétaire inconnu");
                        return;
                    }
                    // QuarantineAll returns how many orphans it moved; that count is only logged.
                    var moved = OrphanQuarantineService.QuarantineAll(doc);
                    LogService.Info("CompromisedBannerViewModel.ExecuteQuarantine: {Moved} orphelin(s) mis en quarantaine (SYN)", moved);
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                    {
                        // The count is re-read from the monitor's pending list instead of set to
                        // zero, so orphans left behind keep the banner visible.
                        OrphanCount = GeometricChangeMonitor.PendingOrphans.Count;
                    }));
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CompromisedBannerViewModel.ExecuteQuarantine failed");
            }
        }
    }
}
