/*
 * Drives a three-step dialog (Preflight, Running, Report) around WorksetMigrationService, which
 * moves the opening model's reservations to a workset. Every service call runs on the Revit thread
 * through RevitContextService.InvokeOnRevitThread. Each result is posted back through
 * WpfDispatch.BeginInvoke before any bound property changes. The constructor either applies a
 * given preflight or runs one. Start runs the migration, Retry reruns the pending elements of the
 * last report, and Rollback restores from that report and starts a new preflight. _report, _cts
 * and _opnModel are the state these handlers share.
 */
using Autodesk.Revit.UI;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Migration;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Worksets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace SynthesisCockpit.ViewModels
{
    public class WorksetMigrationViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only when the Revit application has no active UI document; each handler prefers the
        /// active document.
        /// </summary>
        private readonly global::Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// May be null. ApplyPreflightResult and OnRollback check it before writing Migration and
        /// saving, but it is passed to the service as is.
        /// </summary>
        private readonly OpeningModel _opnModel;
        private readonly string _opnPath;
        private readonly string _worksetName;
        /// <summary>
        /// Replaced by OnStart and OnRetry for each run. OnRollback creates none and passes no
        /// token, so cancelling during a rollback does not reach the service.
        /// </summary>
        private CancellationTokenSource? _cts;

        // ── State ────────────────────────────────────────────────────────────────

        private MigrationDialogStep _step = MigrationDialogStep.Preflight;
        /// <summary>
        /// The setter raises the derived step flags and ShowCloseButton, so bindings on them
        /// refresh with each step change.
        /// </summary>
        public MigrationDialogStep Step
        {
            get => _step;
            private set { Set(ref _step, value); OnPropertyChanged(nameof(IsPreflight)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(IsReport)); OnPropertyChanged(nameof(ShowCloseButton)); }
        }
        public bool IsPreflight => _step == MigrationDialogStep.Preflight;
        public bool IsRunning => _step == MigrationDialogStep.Running;
        public bool IsReport => _step == MigrationDialogStep.Report;

        // ── Preflight ────────────────────────────────────────────────────────────

        private MigrationPreflight? _preflight;
        public MigrationPreflight? Preflight
        {
            get => _preflight;
            private set => Set(ref _preflight, value);
        }

        private bool _isPreflightLoaded;
        public bool IsPreflightLoaded
        {
            get => _isPreflightLoaded;
            private set { Set(ref _isPreflightLoaded, value); OnPropertyChanged(nameof(ShowNotWorksharedWarning)); }
        }
        /// <summary>
        /// True only after loading ends and the preflight reports a non-workshared document. A null
        /// preflight, left by a failed check, counts as workshared and shows no warning.
        /// </summary>
        public bool ShowNotWorksharedWarning => _isPreflightLoaded && !(_preflight?.IsWorkshared ?? true);

        // ── Running ──────────────────────────────────────────────────────────────

        private int _progressCurrent;
        public int ProgressCurrent { get => _progressCurrent; set => Set(ref _progressCurrent, value); }

        /// <summary>
        /// Starts at 1 so ProgressPercent never divides by zero. The progress callbacks keep it
        /// there by mapping a reported Total of 0 or less to 1.
        /// </summary>
        private int _progressTotal = 1;
        public int ProgressTotal { get => _progressTotal; set => Set(ref _progressTotal, value); }

        private string _progressPhase = "Initialisation…";
        public string ProgressPhase { get => _progressPhase; set => Set(ref _progressPhase, value); }

        private string _progressElementName = string.Empty;
        public string ProgressElementName { get => _progressElementName; set => Set(ref _progressElementName, value); }

        /// <summary>
        /// The progress setters do not raise this property; each callback raises it after setting
        /// both values. For example, Current 3 and Total 12 give 25.0.
        /// </summary>
        public double ProgressPercent
            => _progressTotal > 0 ? (double)_progressCurrent / _progressTotal * 100.0 : 0;

        // ── Report ───────────────────────────────────────────────────────────────

        private MigrationRecord? _report;
        /// <summary>
        /// All summary and command-state properties derive from _report, so the setter raises each
        /// of them.
        /// </summary>
        public MigrationRecord? Report
        {
            get => _report;
            private set
            {
                Set(ref _report, value);
                OnPropertyChanged(nameof(SummaryBadge));
                OnPropertyChanged(nameof(IsComplete));
                OnPropertyChanged(nameof(IsPartial));
                OnPropertyChanged(nameof(HasPending));
                OnPropertyChanged(nameof(HasBlocked));
                OnPropertyChanged(nameof(HasFailed));
                OnPropertyChanged(nameof(CanRollback));
                OnPropertyChanged(nameof(CanRetry));
                OnPropertyChanged(nameof(ShowCloseButton));
            }
        }

        /// <summary>
        /// Migrated is always shown, even at zero ("0 migrés"), while the other counts appear only
        /// when above zero. For example, 1 migrated, 0 pending, 2 blocked and 1 failed give "1
        /// migré · 2 bloqués · 1 erreur".
        /// </summary>
        public string SummaryBadge
        {
            get
            {
                if (_report == null) return string.Empty;
                var parts = new List<string>();
                parts.Add($"{_report.TotalMigrated} migré{(_report.TotalMigrated != 1 ? "s" : "")}");
                if (_report.TotalPending > 0) parts.Add($"{_report.TotalPending} en attente");
                if (_report.TotalBlocked > 0) parts.Add($"{_report.TotalBlocked} bloqué{(_report.TotalBlocked != 1 ? "s" : "")}");
                if (_report.TotalFailed > 0) parts.Add($"{_report.TotalFailed} erreur{(_report.TotalFailed != 1 ? "s" : "")}");
                return string.Join(" · ", parts);
            }
        }

        public bool IsComplete => _report?.State == MigrationState.Complete;
        public bool IsPartial => _report?.State == MigrationState.Partial;
        public bool HasPending => (_report?.PendingElements?.Count ?? 0) > 0;
        public bool HasBlocked => (_report?.BlockedElements?.Count ?? 0) > 0;
        public bool HasFailed => (_report?.FailedElements?.Count ?? 0) > 0;
        /// <summary>
        /// Rollback is offered only when the report holds a non-empty pre-migration snapshot to
        /// restore from.
        /// </summary>
        public bool CanRollback => (_report?.PreMigrationSnapshot?.Count ?? 0) > 0;
        /// <summary>
        /// Retry needs both a Partial state and at least one pending element. A Partial report with
        /// only blocked or failed elements offers no retry.
        /// </summary>
        public bool CanRetry => _report?.State == MigrationState.Partial && (_report?.PendingElements?.Count ?? 0) > 0;
        /// <summary>
        /// Outside the Report step, and whenever Retry is offered, the close button is hidden.
        /// </summary>
        public bool ShowCloseButton => IsReport && !CanRetry;

        // ── Commands ─────────────────────────────────────────────────────────────

        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand RollbackCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Raised only by CloseCommand; closing the window is left to whoever subscribes.
        /// </summary>
        public event Action? RequestClose;

        // ── Constructor ──────────────────────────────────────────────────────────

        public WorksetMigrationViewModel(
            global::Autodesk.Revit.DB.Document doc,
            OpeningModel opnModel,
            string opnPath,
            string worksetName = "ELTELOR_OPENINGS",
            MigrationPreflight? preComputedPreflight = null)
        {
            _doc = doc;
            _opnModel = opnModel;
            _opnPath = opnPath;
            _worksetName = worksetName;

            // Start stays disabled while the preflight is null or says it cannot proceed,
            // including after a failed preflight check.
            StartCommand   = new RelayCommand(OnStart,    () => IsPreflight && (_preflight?.CanProceed ?? false));
            CancelCommand  = new RelayCommand(OnCancel,   () => IsRunning);
            RetryCommand   = new RelayCommand(OnRetry,    () => CanRetry);
            RollbackCommand = new RelayCommand(OnRollback, () => CanRollback);
            // Closing is refused while a run is in progress.
            CloseCommand   = new RelayCommand(() => RequestClose?.Invoke(), () => !IsRunning);

            // A preflight passed in is applied at once on the calling thread, which skips a round
            // trip to the Revit thread.
            if (preComputedPreflight != null)
                ApplyPreflightResult(preComputedPreflight);
            else
                RunPreflight();
        }

        // ── Preflight ────────────────────────────────────────────────────────────

        private void RunPreflight()
        {
            // The check runs later on the Revit thread, so Preflight stays null until the posted
            // ApplyPreflightResult runs.
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document ?? _doc;
                    var svc = new WorksetMigrationService(_worksetName, _opnPath);
                    var pf  = svc.PreflightCheck(doc);

                    RevitContextService.WpfDispatch.BeginInvoke(() => ApplyPreflightResult(pf));
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "WorksetMigrationViewModel.RunPreflight failed");
                    // The loaded flag is still set on failure so the view leaves its loading
                    // state, while Preflight keeps its previous value.
                    RevitContextService.WpfDispatch.BeginInvoke(() => IsPreflightLoaded = true);
                }
            });
        }

        /// <summary>
        /// Preflight is assigned before IsPreflightLoaded because the latter raises
        /// ShowNotWorksharedWarning, which reads _preflight.
        /// </summary>
        private void ApplyPreflightResult(MigrationPreflight pf)
        {
            Preflight = pf;
            IsPreflightLoaded = true;
            LogService.Info("WorksetMigrationViewModel: preflight — IsWorkshared={W} Total={T} RequiringMigration={R} AlreadyComplete={A}",
                pf.IsWorkshared, pf.TotalReservations, pf.RequiringMigration, pf.AlreadyComplete);

            // Early-return: nothing to migrate → show synthetic Complete report immediately
            if (pf.AlreadyComplete)
            {
                // Reuses the model's existing migration record when there is one and marks it
                // Complete, keeping an earlier CompletedAt and setting the current UTC time only
                // if none is set.
                var alreadyDone = _opnModel?.Migration ?? new MigrationRecord();
                alreadyDone.State = MigrationState.Complete;
                alreadyDone.CompletedAt = alreadyDone.CompletedAt ?? DateTime.UtcNow;

                if (_opnModel != null)
                {
                    _opnModel.Migration = alreadyDone;
                    if (!string.IsNullOrEmpty(_opnPath))
                    {
                        // A failed save is ignored here, and the synthetic Complete report is
                        // shown anyway.
                        try { OpnService.Save(_opnPath, _opnModel); }
                        catch { /* best-effort */ }
                    }
                }

                // Report is set before Step, so the ShowCloseButton raised by the Step change
                // reads the new report.
                Report = alreadyDone;
                Step = MigrationDialogStep.Report;
            }
        }

        // ── Commands handlers ────────────────────────────────────────────────────

        private void OnStart()
        {
            // A new token source for each run, so a cancellation from an earlier run does not
            // carry over.
            _cts = new CancellationTokenSource();
            Step = MigrationDialogStep.Running;

            // Each progress report is posted to the WPF dispatcher before bound properties change.
            // A Total of 0 or less becomes 1, and a null element name becomes empty.
            var progress = new Progress<MigrationProgress>(p =>
            {
                RevitContextService.WpfDispatch.BeginInvoke(() =>
                {
                    ProgressPhase = p.Phase;
                    ProgressCurrent = p.Current;
                    ProgressTotal = p.Total > 0 ? p.Total : 1;
                    ProgressElementName = p.CurrentElementName ?? string.Empty;
                    OnPropertyChanged(nameof(ProgressPercent));
                });
            });

            // The token is captured now, so the Revit-thread work keeps this run's token even if a
            // later Retry replaces _cts.
            var ct = _cts.Token;

            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document ?? _doc;
                    var svc = new WorksetMigrationService(_worksetName, _opnPath);
                    var report = svc.RunMigration(doc, _opnModel, progress, ct);

                    RevitContextService.WpfDispatch.BeginInvoke(() =>
                    {
                        Report = report;
                        Step = MigrationDialogStep.Report;
                    });
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "WorksetMigrationViewModel.OnStart failed");
                    // On failure the dialog moves to Report without a new report. On a first run
                    // _report is null, so the summary is empty, Retry is unavailable and Close is
                    // shown.
                    RevitContextService.WpfDispatch.BeginInvoke(() => Step = MigrationDialogStep.Report);
                }
            });
        }

        private void OnCancel()
        {
            // Only signals the token; the step changes when the service returns and the result is
            // posted back.
            _cts?.Cancel();
        }

        private void OnRetry()
        {
            if (_report == null) return;

            _cts = new CancellationTokenSource();
            Step = MigrationDialogStep.Running;

            var progress = new Progress<MigrationProgress>(p =>
            {
                RevitContextService.WpfDispatch.BeginInvoke(() =>
                {
                    ProgressPhase = p.Phase;
                    ProgressCurrent = p.Current;
                    ProgressTotal = p.Total > 0 ? p.Total : 1;
                    ProgressElementName = p.CurrentElementName ?? string.Empty;
                    OnPropertyChanged(nameof(ProgressPercent));
                });
            });
            // Captured so the Revit-thread work retries from the report shown now, even if _report
            // changes before it runs.
            var prev = _report;
            var ct = _cts.Token;

            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document ?? _doc;
                    var svc = new WorksetMigrationService(_worksetName, _opnPath);
                    var report = svc.RetryPending(doc, prev, _opnModel, progress, ct);

                    RevitContextService.WpfDispatch.BeginInvoke(() =>
                    {
                        Report = report;
                        Step = MigrationDialogStep.Report;
                    });
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "WorksetMigrationViewModel.OnRetry failed");
                    RevitContextService.WpfDispatch.BeginInvoke(() => Step = MigrationDialogStep.Report);
                }
            });
        }

        private void OnRollback()
        {
            // A report is required because the service restores from its data.
            if (_report == null) return;

            // Declining the confirmation returns before any state changes.
            if (!MessageDialog.Confirm(
                    LocalizationService.GetString("Msg_MigRollbackBody"),
                    LocalizationService.GetString("Msg_MigRollbackTitle")))
                return;

            Step = MigrationDialogStep.Running;
            // Shown until the first progress report arrives. This callback does not update
            // ProgressElementName, so the last name from a run stays visible.
            ProgressPhase = "Restauration…";

            var progress = new Progress<MigrationProgress>(p =>
            {
                RevitContextService.WpfDispatch.BeginInvoke(() =>
                {
                    ProgressPhase = p.Phase;
                    ProgressCurrent = p.Current;
                    ProgressTotal = p.Total > 0 ? p.Total : 1;
                    OnPropertyChanged(nameof(ProgressPercent));
                });
            });

            var report = _report;

            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document ?? _doc;
                    var svc = new WorksetMigrationService(_worksetName, _opnPath);
                    // Rollback takes no cancellation token, so Cancel cannot interrupt it.
                    svc.Rollback(doc, report, progress);

                    // Clearing Migration and saving happen on the Revit thread. Unlike the save in
                    // ApplyPreflightResult, a failure here goes to the catch below.
                    if (_opnModel != null)
                    {
                        _opnModel.Migration = null;
                        OpnService.Save(_opnPath, _opnModel);
                    }

                    RevitContextService.WpfDispatch.BeginInvoke(() =>
                    {
                        // The report is cleared and the dialog returns to Preflight, then the
                        // check runs again so the dialog reflects the restored document.
                        Report = null;
                        Step = MigrationDialogStep.Preflight;
                        RunPreflight();
                    });
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "WorksetMigrationViewModel.OnRollback failed");
                    // The Report setter is not called on failure, so the old report and its
                    // snapshot remain and Rollback can be attempted again.
                    RevitContextService.WpfDispatch.BeginInvoke(() => Step = MigrationDialogStep.Report);
                }
            });
        }
    }
}
