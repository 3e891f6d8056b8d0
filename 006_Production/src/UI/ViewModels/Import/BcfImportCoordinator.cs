using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Production.Services.Data.Viewpoints;
using Production.Services.Revit;
using Production.UI.Views.Dialogs;

namespace Production.UI.ViewModels.Import;

/// <summary>
/// Owns one BCF import from the file choice to the finished report: reads the file, reads the
/// working set, shows the preview, runs, maps the outcome, shows the report, and removes a new
/// session the user walked away from.
/// </summary>
internal sealed class BcfImportCoordinator
{
    /// <summary>The one message that deliberately does not name the failure.</summary>
    private const string GenericFailureKey = "Bcf_ErrGeneric";

    private readonly IBcfImportSink _sink;

    private readonly BcfImportRunner _runner;

    private readonly IBcfDefinitionsSource _definitions;

    private readonly IProductionPortfolioSource _portfolio;

    private readonly IClock _clock;

    private readonly IRevitViewpointService _revit;

    /// <summary>
    /// Opens the diff review. The import does not end until the user settles the dialog.
    /// </summary>
    internal Action<ReviewRequest> ShowReview { get; set; } = _ => { };

    /// <summary>Whether the report may offer the difference review.</summary>
    internal bool CanReview { get; set; }

    /// <summary>Wires the coordinator to the imports that wrap it for the command.</summary>
    /// <param name="revit">
    /// Reads the model's frame only to put its name in the preview. Optional: without it the
    /// preview opens without the frame line.
    /// </param>
    /// <exception cref="ArgumentNullException">Any required import is <c>null</c>.</exception>
    public BcfImportCoordinator(
        IBcfImportSink sink,
        BcfImportRunner runner,
        IBcfDefinitionsSource definitions,
        IProductionPortfolioSource portfolio,
        IClock clock,
        IRevitViewpointService revit = null)
    {
        _revit = revit;
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
        _portfolio = portfolio ?? throw new ArgumentNullException(nameof(portfolio));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        CanReview = true;

        ShowReview = request =>
        {
            BcfImportReviewDialog.ShowFor(
                request.Owner,
                new BcfImportReviewViewModel(request.Differences, _sink, _clock));
        };
    }

    /// <summary>
    /// Reads the picked file, telling the file dialog what came back: the archive, or the
    /// sentence to put in front of the user.
    /// </summary>
    public static (BcfArchive Archive, UiLine FailureLine) ReadFile(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var result = BcfArchiveReader.Read(stream);
            if (result.Archive != null)
            {
                return (result.Archive, null);
            }

            return (null, ImportReadFailures.Sentence(result.Failure ?? new BcfReadFailure()));
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            Serilog.Log.Warning(ex, "BCF import: the file could not be opened");
            return (null, new UiLine("Import_ErrFile"));
        }
    }

    /// <summary>
    /// The whole run for one picked file. A set target is validated first - the preview reads the
    /// org's definitions and members, and cannot do that for another.
    /// </summary>
    public async Task<ImportOutcome> RunAsync(ImportRequest request)
    {
        // Holds the file stream and the run task for this call, so the finally block can wait out
        // the run before it releases the stream the run reads images from.
        var flow = new Flow();
        // Captured before any await, so RunAsync has to be entered on the UI thread. Each UiResume
        // below returns to this dispatcher before a dialog is shown.
        var ui = Dispatcher.CurrentDispatcher;
        // Read before the null check so that RecoverAsync still gets an owner after a null request
        // has thrown inside the try.
        var owner = request?.Owner;

        try
        {
            if (request == null)
            {
                // Thrown inside the try on purpose: the outer catch turns it into an Abandoned
                // outcome through RecoverAsync instead of letting it escape.
                throw new ArgumentNullException(nameof(request));
            }

            // Checked before anything is read, because the preview loads this org's definitions
            // and members and cannot do that for an org the user may not write to.
            if (!_sink.MayWriteTo(request.OrgId))
            {
                Warn(L("Import_OrgNotAllowed"), owner);
                return await AbandonAsync(request, flow, ui).ConfigureAwait(false);
            }

            // The context reads go off the UI thread. The resume brings the continuation back,
            // because the continuation warns through a dialog.
            var context = await Task.Run(() => ReadContextAsync(request, flow)).ConfigureAwait(false);
            await new UiResume(ui);
            if (context.FailureKey != null)
            {
                Warn(L(context.FailureKey), owner);
                return await AbandonAsync(request, flow, ui).ConfigureAwait(false);
            }

            var frameLabelKey = await FrameLabelKeyAsync().ConfigureAwait(false);
            await new UiResume(ui);

            var preview = new BcfImportPreviewViewModel(
                request.Archive,
                Path.GetFileName(request.FilePath),
                context.Catalogue,
                context.Mapping,
                context.Plan,
                context.PlanFor,
                (plan, progress, token) => Start(request, flow, plan, progress, token),
                frameLabelKey);

            // The preview is modal. Start runs from inside it, so once this returns, flow.Running
            // tells whether the user began a run.
            try
            {
                BcfImportPreviewDialog.ShowFor(owner, preview);
            }
            catch (Exception ex) when (flow.Running != null)
            {
                Serilog.Log.Error(ex, "BCF import: the preview failed while the import was running");
            }

            var task = flow.Running;
            if (task == null)
            {
                return await AbandonAsync(request, flow, ui).ConfigureAwait(false);
            }

            // A null report means the runner threw. Start logged that and turned it into null, so
            // the user sees only the generic message.
            var report = await task.ConfigureAwait(false);
            await new UiResume(ui);
            if (report == null)
            {
                Warn(L(GenericFailureKey), owner);
                return new ImportOutcome { Kind = ImportOutcomeKind.Finished };
            }

            // PlanUsed is the plan the user actually started with, which may have been re-planned
            // from an edited mapping. The proposed plan is used only when none was recorded.
            ShowReport(owner, report, flow.PlanUsed ?? context.Plan);
            return new ImportOutcome
            {
                Kind = ImportOutcomeKind.Finished,
                Report = report,
                SessionRemoved = report.SessionRemoved
            };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import failed");
            return await RecoverAsync(request, flow, ui, owner).ConfigureAwait(false);
        }
        finally
        {
            // The run reads images through flow.Read, so it must finish before Release disposes
            // the stream. This holds even when the outer catch already returned.
            var task = flow.Running;
            if (task != null)
            {
                await task.ConfigureAwait(false);
            }

            // Release and Read share one lock, so disposal can never land in the middle of an
            // image read.
            flow.Release();
            await new UiResume(ui);
        }
    }

    /// <summary>
    /// The model's exchange frame, already shortened onto a catalogue key (<c>null</c> when it
    /// cannot be read). The timeout keeps a stalled model from holding the preview open.
    /// </summary>
    private async Task<string> FrameLabelKeyAsync()
    {
        if (_revit == null)
        {
            return null;
        }

        try
        {
            // A stalled model read must never hold the preview open.
            using var cts = new CancellationTokenSource();
            // The read is cancelled on timeout but never awaited afterwards.
            var read = _revit.ReadExchangeFrameAsync(cts.Token);
            // For example, a model read that takes 5 s loses to the 3 s delay, and the preview
            // opens with no frame line.
            var winner = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);
            if (!ReferenceEquals(winner, read))
            {
                Serilog.Log.Warning("BCF import: the exchange frame read timed out; the preview opens without it");
                cts.Cancel();
                return null;
            }

            return KeyOf(await read.ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "BCF import: the exchange frame could not be read for the preview");
            return null;
        }
    }

    private static string KeyOf(ExchangeFrameKind? kind)
    {
        // Any frame other than ProjectBase or Internal shows as Shared.
        return kind switch
        {
            null => null,
            ExchangeFrameKind.ProjectBase => "Bcf_Frame_ProjectBase",
            ExchangeFrameKind.Internal => "Bcf_Frame_Internal",
            _ => "Bcf_Frame_Shared"
        };
    }

    /// <summary>
    /// What the preview needs, read once with everything the planner leans on and held for the
    /// whole visit. The file is opened here and held by the flow, so the same stream answers
    /// the image reads of the run.
    /// </summary>
    private async Task<Context> ReadContextAsync(ImportRequest request, Flow flow)
    {
        try
        {
            // This is a second handle on the file, separate from the one ReadFile used.
            // FileShare.Read lets other readers keep the file open while the import holds it.
            flow.Hold(new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            Serilog.Log.Warning(ex, "BCF import: the file could not be reopened");
            return new Context { FailureKey = "Import_ErrFile" };
        }

        IReadOnlyList<BcfStatusDefinition> statuses;
        IReadOnlyList<BcfPriorityDefinition> priorities;
        IReadOnlyList<string> types;
        IReadOnlyList<SqmMember> members;
        ImportSessionState state;
        try
        {
            var org = request.OrgId;
            var none = CancellationToken.None;
            statuses = await _definitions.GetStatusDefinitionsAsync(org, none).ConfigureAwait(false);
            priorities = await _definitions.GetPriorityDefinitionsAsync(org, none).ConfigureAwait(false);
            // Topic types and session state pass through Fresh before use, so these two reads are
            // treated differently from the definition and member reads.
            types = ImportRunRules.Fresh((await _sink.ReadTopicTypesAsync(org, none).ConfigureAwait(false)));
            members = await _portfolio.GetOrgMembersAsync(org, none).ConfigureAwait(false);
            state = ImportRunRules.Fresh(
                (await _sink.ReadSessionStateAsync(org, request.BcfId, ImportRunRules.TopicGuids(request.Archive), none)
                    .ConfigureAwait(false)));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "BCF import: the context of the session could not be read");
            return new Context { FailureKey = "Import_ErrContext" };
        }

        // A source that answers with null is treated as the same failure as one that throws, so
        // the preview never opens on a missing list.
        if (statuses == null || priorities == null || types == null || members == null || state == null)
        {
            Serilog.Log.Warning(
                "BCF import: the context of the session was not answered (types={Types} state={State})",
                types != null, state != null);
            return new Context { FailureKey = "Import_ErrContext" };
        }

        var archive = request.Archive;
        var catalogue = new ImportCatalogue { Statuses = statuses, Priorities = priorities, Types = types };
        var mapping = ImportMapping.Propose(archive, catalogue);

        // The preview calls this again whenever the user changes the mapping. Each call plans
        // against the same snapshot read above, and it takes the time from the clock and new GUIDs
        // from Guid.NewGuid.
        Func<ImportMappingTable, BcfImportPlan> planFor = m => BcfImportPlanner.Plan(
            archive, state, catalogue, members, m, _clock.Now, Guid.NewGuid);

        return new Context
        {
            Catalogue = catalogue,
            Mapping = mapping,
            PlanFor = planFor,
            Plan = planFor(mapping)
        };
    }

    /// <summary>The open file and the running import, alive for the whole run.</summary>
    private sealed class Flow
    {
        private readonly object _gate = new();

        private FileStream _stream;

        public Task<BcfImportReport> Running;

        public BcfImportPlan PlanUsed;

        public void Hold(FileStream stream)
        {
            lock (_gate)
            {
                _stream = stream;
            }
        }

        public BcfImageRead Read(string entryName, long maxBytes)
        {
            lock (_gate)
            {
                // Once released, or if the stream was never held, image reads fail with a code
                // instead of touching a disposed stream.
                if (_stream == null)
                {
                    return new BcfImageRead { FailureCode = "unreadable" };
                }

                return BcfArchiveImages.Read(_stream, entryName, maxBytes);
            }
        }

        public void Release()
        {
            lock (_gate)
            {
                try
                {
                    // A failed dispose is only logged. _stream is cleared anyway, so a second
                    // Release is harmless.
                    _stream?.Dispose();
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                    Serilog.Log.Warning(ex, "BCF import: the file could not be released cleanly");
                }

                _stream = null;
            }
        }
    }

    /// <summary>
    /// What the preview needs, and the one reason it could not be read when there is one.
    /// </summary>
    private sealed class Context
    {
        public string FailureKey { get; init; }

        public ImportCatalogue Catalogue { get; init; }

        public ImportMappingTable Mapping { get; init; }

        public Func<ImportMappingTable, BcfImportPlan> PlanFor { get; init; }

        public BcfImportPlan Plan { get; init; }
    }

    /// <summary>
    /// The import ended without a run. A new session that nothing ran into is removed, when the
    /// user may remove it, and the user is told what became of it.
    /// </summary>
    private async Task<ImportOutcome> AbandonAsync(ImportRequest request, Flow flow, Dispatcher ui)
    {
        var removal = SessionRemoval.None;
        // Removal is considered only for a new session that no run touched.
        if (ImportRunRules.RemovesAbandonedSession(request.IsNewSession, flow.Running != null))
        {
            // Write access is checked again, and it must be this user's session before anything is
            // deleted.
            if (!ImportRunRules.MayRemoveNewSession(
                    _sink.MayWriteTo(request.OrgId), request.UserId, _sink.CurrentUserId, ImportStopReason.None))
            {
                removal = SessionRemoval.Failed;
            }
            else
            {
                DataResult<Unit> verdict = null;
                try
                {
                    // A throwing delete leaves the verdict null, and RemovalOf decides what a null
                    // verdict means.
                    verdict = await Task.Run(() => _sink.DeleteSessionAsync(request.BcfId, CancellationToken.None))
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "BCF import: removing the abandoned new session threw");
                }

                removal = ImportRunRules.RemovalOf(verdict);
            }

            // The user hears about the session only when removal was considered. Every result
            // other than Removed or NotEmpty reads as kept.
            await new UiResume(ui);
            switch (removal)
            {
                case SessionRemoval.Removed:
                    MessageDialog.Info(L("Import_SessionRemovedNotice"), owner: request.Owner);
                    break;
                case SessionRemoval.NotEmpty:
                    Warn(L("Import_SessionNotEmpty"), request.Owner);
                    break;
                default:
                    Warn(L("Import_SessionKept"), request.Owner);
                    break;
            }
        }

        await new UiResume(ui);
        return new ImportOutcome
        {
            Kind = ImportOutcomeKind.Abandoned,
            SessionRemoved = removal == SessionRemoval.Removed
        };
    }

    /// <summary>
    /// The guard above the run: a failure must not strand the import. A run that started is
    /// waited out and survives as the outcome.
    /// </summary>
    private async Task<ImportOutcome> RecoverAsync(ImportRequest request, Flow flow, Dispatcher ui, Window owner)
    {
        try
        {
            var running = flow.Running;
            BcfImportReport report = null;
            if (running != null)
            {
                // A run that already started is waited out, and its report, even a null one,
                // becomes the outcome instead of an abandon.
                report = await running.ConfigureAwait(false);
            }

            await new UiResume(ui);
            Warn(L(GenericFailureKey), owner);

            if (running != null)
            {
                return new ImportOutcome
                {
                    Kind = ImportOutcomeKind.Finished,
                    Report = report,
                    SessionRemoved = report is { SessionRemoved: true }
                };
            }

            // Without a request there is no session to remove.
            if (request == null)
            {
                return new ImportOutcome { Kind = ImportOutcomeKind.Abandoned };
            }

            return await AbandonAsync(request, flow, ui).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the failure could not be recovered from");
            // Last resort: the outcome kind depends only on whether a run ever started.
            return new ImportOutcome
            {
                Kind = flow.Running == null ? ImportOutcomeKind.Abandoned : ImportOutcomeKind.Finished
            };
        }
    }

    private Task<BcfImportReport> Start(
        ImportRequest request,
        Flow flow,
        BcfImportPlan plan,
        IProgress<ImportProgress> progress,
        CancellationToken token)
    {
        // The preview may call Start more than once. Handing back the existing task keeps a second
        // run off the same session.
        if (flow.Running != null)
        {
            // Two runs must not meet on one session.
            return flow.Running;
        }

        var target = new ImportTarget
        {
            OrgId = request.OrgId,
            BcfId = request.BcfId,
            IsNewSession = request.IsNewSession,
            UserId = request.UserId
        };

        // Recorded before the task starts, so ShowReport sees the plan that was actually run.
        flow.PlanUsed = plan;
        flow.Running = Task.Run(async () =>
        {
            try
            {
                return await _runner
                    .RunAsync(plan, target, flow.Read, progress, token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "BCF import: the run escaped the runner");
                // The runner's exception never reaches RunAsync. Callers see null and show the
                // generic failure.
                return null;
            }
        });

        return flow.Running;
    }

    /// <summary>
    /// Shows what the run did and, where the user asks for it, goes on into the diff review.
    /// </summary>
    private void ShowReport(Window owner, BcfImportReport report, BcfImportPlan plan)
    {
        IReadOnlyList<UiLine> lines = null;
        bool keepOpen;
        try
        {
            lines = ImportReportRules.Lines(report);
            keepOpen = BcfImportReportDialog.ShowFor(
                owner,
                new BcfImportReportViewModel(
                    lines,
                    CanReview && ImportReportRules.OffersReview(report, plan),
                    plan.Differences.Count));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the report dialog failed");
            // If the dialog failed after the lines were built, those lines are reused. If building
            // the lines threw, only the counts are shown.
            Warn(string.Join(
                Environment.NewLine,
                (lines ?? ImportReportRules.CountsOnly(report)).Select(l => l.Format(L))), owner);
            return;
        }

        // The review opens only when the user asks for it from the report. ShowReview blocks until
        // the user settles the review.
        if (!keepOpen)
        {
            return;
        }

        try
        {
            ShowReview(new ReviewRequest { Owner = owner, Differences = plan.Differences });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the difference review failed");
            Warn(L(GenericFailureKey), owner);
        }
    }

    private static bool IsFileFailure(Exception ex)
    {
        // ArgumentException and NotSupportedException cover a malformed path, and the other types
        // cover access and I/O failures. Any other exception still propagates.
        return ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException;
    }

    private static void Warn(string message, Window owner) => MessageDialog.Warning(message, owner: owner);

    private static string L(string key) => Localizer.Instance[key];
}
