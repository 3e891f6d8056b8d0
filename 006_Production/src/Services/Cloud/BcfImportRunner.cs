using Newtonsoft.Json.Linq;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Serilog;

namespace Production.Services.Cloud;

/// <summary>
/// Walks an accepted BCF import plan and writes each piece through the database via <see cref="IBcfImportSink"/>.
/// Topics go first, then the viewpoints with their uploaded snapshots, then the comments, a unit of topics at a time.
/// A batch whose failure can be blamed on a row is written again one row at a time; what was written, skipped or
/// refused ends up in the report.
/// </summary>
internal sealed class BcfImportRunner
{
    /// <summary>Failure code for a run that was stopped on the app's side.</summary>
    public const string ExceptionCode = "exception";
    /// <summary>Failure code of a topic whose status name is missing.</summary>
    public const string StatusMissing = "status_missing";
    /// <summary>The answer came back in a shape this app could not read.</summary>
    public const string UnexpectedAnswer = "unexpected_answer";

    private readonly IBcfImportSink _sink;

    /// <summary>Binds the runner to the database transport.</summary>
    public BcfImportRunner(IBcfImportSink sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    /// <summary>
    /// Runs to the end of the plan, the first failure that stops the rest, or cancellation, and returns the numbers.
    /// <paramref name="readImage"/> reads a file out of the archive; a missing plan or reader stops the run before
    /// anything is written. Returns what the database was told.
    /// </summary>
    public async Task<BcfImportReport> RunAsync(BcfImportPlan plan, ImportTarget target, Func<string, long, BcfImageRead>? readImage, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        // Run cannot be built without a target, so this case writes its report directly. The
        // plan's ignored topics and unmatched assignees are still passed on.
        if (target == null)
        {
            // A job was started without a target: the app's own bug, not anyone's data. Said in the report, and logged.
            Log.Error("BCF import: the runner was started without a target");
            return new BcfImportReport
            {
                Failures = new List<ImportFailure> { new() { Kind = ImportFailureKind.Topic, Name = "", Code = ExceptionCode } },
                Ignored = plan?.Ignored ?? new List<IgnoredTopic>(),
                UnmatchedAssignees = plan?.UnmatchedAssignees ?? new List<UnmatchedAssignee>(),
                Stop = ImportStopReason.LocalError
            };
        }

        var startable = plan != null && readImage != null;
        if (!startable)
        {
            Log.Error("BCF import: the runner was started without a plan or an image reader");
        }

        // An empty plan stands in so that Report can still be built. startable being false makes
        // WriteAsync record a LocalError without writing anything.
        var run = new Run(_sink, plan ?? new BcfImportPlan(), target, readImage, progress, ct, startable);
        try
        {
            await run.WriteAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BCF import: stopped by an exception");
            run.StopOnException();
        }

        // This runs after an exception as well, so a new session that is still empty can still be
        // removed.
        try
        {
            await run.SettleNewSessionAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BCF import: removing the empty new session threw");
            run.RemovalThrew();
        }

        var report = run.Report();
        Log.Information("BCF import: stop={Stop} created={Created} completed={Completed} viewpoints={Viewpoints} comments={Comments} images={Images} already={Already} failures={Failures} removal={Removal}", report.Stop, report.TopicsCreated, report.TopicsCompleted, report.ViewpointsAdded, report.CommentsAdded, report.ImagesSent, report.AlreadyThere, report.Failures.Count, report.Removal);
        return report;
    }

    /// <summary>One unit of work for the writer: a row as it will be sent, the topic it belongs to, its planned id and its guid.</summary>
    private sealed class Item
    {
        public Item(JObject row, PlannedTopic topic, Guid plannedId, Guid guid)
        {
            Row = row;
            Topic = topic;
            PlannedId = plannedId;
            Guid = guid;
        }

        public JObject Row { get; }
        public PlannedTopic Topic { get; }
        public Guid PlannedId { get; }
        public Guid Guid { get; }
    }

    /// <summary>A stored image, kept only until its viewpoint's row is answered: named as an orphan in the report if the run ends first.</summary>
    private sealed class StoredImage
    {
        public StoredImage(string name, string file)
        {
            Name = name;
            File = file;
        }

        public string Name { get; }
        public string File { get; }
    }

    private sealed class Run
    {
        private const int MaxRowBytes = 1048576;
        /// <summary>
        /// Every database and storage call gets this token instead of the user's, so a call that
        /// has started is never cut off halfway. Cancellation is only checked in StopAsked, between
        /// calls.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        private readonly IBcfImportSink _sink;
        private readonly BcfImportPlan _plan;
        private readonly ImportTarget _target;
        private readonly Func<string, long, BcfImageRead>? _readImage;
        private readonly IProgress<ImportProgress>? _progress;
        private readonly CancellationToken _stopAsked;
        private readonly bool _startable;
        private Guid _me;
        private ImportStopReason _stop = ImportStopReason.Completed;
        private bool _confirmed;

        private int _topicsCreated;
        private int _viewpointsAdded;
        private int _commentsAdded;
        private int _imagesSent;
        private int _alreadyThere;
        private int _topicsDone;
        private int _imagesDone;
        private int _imagesTotal;

        private SessionRemoval _removal;
        private bool _orphansNamed;
        private readonly List<ImportFailure> _failures = new();
        private readonly List<UnmatchedAssignee> _unmatched = new();
        private readonly Dictionary<Guid, Guid> _topicIds = new();
        private readonly Dictionary<Guid, Guid?> _viewpointIds = new();
        private readonly HashSet<Guid> _dead = new();
        private readonly HashSet<Guid> _completed = new();
        private readonly HashSet<Guid> _deferred = new();
        private readonly List<KeyValuePair<Guid, StoredImage>> _stored = new();

        public Run(IBcfImportSink sink, BcfImportPlan plan, ImportTarget target, Func<string, long, BcfImageRead>? readImage, IProgress<ImportProgress>? progress, CancellationToken stopAsked, bool startable)
        {
            _sink = sink;
            _plan = plan;
            _target = target;
            _readImage = readImage;
            _progress = progress;
            _stopAsked = stopAsked;
            _startable = startable;
            if (plan.UnmatchedAssignees != null)
            {
                _unmatched.AddRange(plan.UnmatchedAssignees);
            }
        }

        // ---------------------------------------------------------------- the run

        public async Task WriteAsync()
        {
            var account = _sink.CurrentUserId;
            // Access and account are checked before anything else, so a refusal is reported ahead
            // of a missing plan or reader. _me is only set once the run is allowed to start.
            _stop = ImportRunRules.StartRefusal(_sink.MayWriteTo(_target.OrgId), _target.UserId, account);
            if (_stop != ImportStopReason.Completed)
            {
                return;
            }

            _me = account;

            if (!_startable)
            {
                Name(ImportFailureKind.Topic, "", ExceptionCode);
                _stop = ImportStopReason.LocalError;
                return;
            }

            foreach (var topic in _plan.Topics)
            {
                // Each planned topic first points at its own planned id.
                // ExplainUniqueViolationAsync replaces this with the id of a row that is already
                // on the server, and the viewpoints and comments then use that id. Topics that are
                // not created are seeded too, so the lookups below always find a key.
                _topicIds[topic.Id] = topic.Id;
                foreach (var vp in topic.Viewpoints)
                {
                    if (vp.Image != null)
                    {
                        _imagesTotal++;
                    }
                }
            }

            // Checked before the first write, so a refused name never leaves half a file behind.
            foreach (var topic in _plan.Topics)
            {
                if (topic.Action == PlannedAction.Create && string.IsNullOrWhiteSpace(topic.StatusKey))
                {
                    Name(ImportFailureKind.Topic, topic.Title, StatusMissing);
                    _stop = ImportStopReason.BatchRefused;
                    return;
                }
            }

            // The unit is a handful of topics with their own viewpoints and comments, so a failure only costs that much.
            foreach (var unit in ImportBatching.Units(_plan.Topics, ImportBatching.TopicsPerUnit))
            {
                if (StopAsked())
                {
                    break;
                }

                // The account is checked again before every unit. Rows written under one account
                // are never continued under another.
                if (_sink.CurrentUserId != _me)
                {
                    // Stopped before a unit is sent: the account changed under the run.
                    _stop = ImportStopReason.AccountChanged;
                    return;
                }

                await WriteUnitAsync(unit).ConfigureAwait(false);
                if (_stop != ImportStopReason.Completed)
                {
                    break;
                }

                // A unit counts as done only after it finished without a stop. A unit that stopped
                // partway is left out of TopicsDone.
                _topicsDone += unit.Count;
                ReportProgress();
            }
        }

        /// <summary>True once the run has stopped, or when the user asked it to stop.</summary>
        private bool StopAsked()
        {
            if (_stop != ImportStopReason.Completed)
            {
                return true;
            }

            if (_stopAsked.IsCancellationRequested)
            {
                _stop = ImportStopReason.Cancelled;
                return true;
            }

            return false;
        }

        private async Task WriteUnitAsync(IReadOnlyList<PlannedTopic> unit)
        {
            var org = _target.OrgId;
            var topicRows = new List<Item>();
            foreach (var topic in unit)
            {
                if (topic.Action != PlannedAction.Create)
                {
                    continue;
                }

                topicRows.Add(new Item(ImportWriteBodies.TopicRow(topic, org, _target.BcfId, _me), topic, topic.Id, topic.Guid));
            }

            await InsertRowsAsync(ImportTable.Topic, topicRows, ImportBatching.TopicRowsPerRequest).ConfigureAwait(false);
            if (_stop != ImportStopReason.Completed)
            {
                return;
            }

            var viewpointRows = new List<Item>();
            foreach (var topic in unit)
            {
                if (_dead.Contains(topic.Id))
                {
                    // A topic that never went in: its viewpoints have nowhere to go either.
                    foreach (var viewpoint in topic.Viewpoints)
                    {
                        if (viewpoint.Image != null)
                        {
                            // Images of a dead topic count as done so the progress total stays
                            // reachable.
                            _imagesDone++;
                        }
                    }

                    continue;
                }

                var topicId = _topicIds[topic.Id];
                foreach (var viewpoint in topic.Viewpoints)
                {
                    // The row is first built without image keys so its size can be checked before
                    // any upload. A viewpoint that cannot fit therefore never leaves an uploaded
                    // picture behind.
                    var row = ImportWriteBodies.ViewpointRow(viewpoint, topicId, org, _me, null, null);
                    if (!ImportBatching.FitsAlone(row, MaxRowBytes))
                    {
                        Failed(ImportTable.Viewpoint, new Item(row, topic, viewpoint.Id, viewpoint.Guid), "row_too_large");
                        if (viewpoint.Image != null)
                        {
                            // Counted for the same reason: the image is never read, but it still
                            // belongs to the total.
                            _imagesDone++;
                        }

                        continue;
                    }

                    string? snapshotKey = null;
                    string? thumbKey = null;

                    if (viewpoint.Image != null)
                    {
                        if (StopAsked())
                        {
                            return;
                        }

                        // Without an image name the topic title is shown instead, and the file is
                        // left empty so the two cannot be mixed up.
                        var named = !string.IsNullOrEmpty(viewpoint.ImageName);
                        var imageName = named ? viewpoint.ImageName : topic.Title;
                        var imageFile = named ? viewpoint.Image.FileName ?? "" : "";
                        var left = false;
                        var bytes = ReadImage(viewpoint.Image, out var readCode);
                        if (bytes == null)
                        {
                            if (ImportImageRules.ClassOfRead(readCode) == ImageFailureClass.OnItsOwn)
                            {
                                Name(ImportFailureKind.Image, imageName, readCode, imageFile);
                            }
                            else
                            {
                                // A read failure that is not classed as standing on its own defers
                                // the viewpoint, so its markup is kept for a rerun instead of
                                // being written without a picture.
                                left = Defer(viewpoint, imageName, imageFile, readCode);
                            }
                        }
                        else
                        {
                            // The upload comes before the viewpoint row, because the row has to
                            // carry the snapshot and thumbnail keys that come back from it.
                            var upload = await _sink.UploadImageAsync(org, topicId, viewpoint.Guid, viewpoint.Image.Kind, bytes, None).ConfigureAwait(false);
                            if (upload != null && upload.IsSuccess)
                            {
                                snapshotKey = upload.SnapshotKey;
                                thumbKey = upload.ThumbKey;
                                // A stored image counts as written, so an otherwise empty new
                                // session is not removed while it holds the picture.
                                _confirmed = true;
                                // The name stays pending until the viewpoint row is confirmed in
                                // Wrote or taken over in ExplainUniqueViolationAsync. If the run
                                // ends first, NameOrphans reports it as "image_orphan".
                                _stored.Add(new KeyValuePair<Guid, StoredImage>(viewpoint.Id, new StoredImage(imageName, imageFile)));
                            }
                            else
                            {
                                var code = upload?.FailureCode;
                                if (ImportImageRules.ClassOf(code) == ImageFailureClass.OnItsOwn)
                                {
                                    Name(ImportFailureKind.Image, imageName, code ?? "write_failed", imageFile);
                                }
                                else if (ImportImageRules.ClassOf(code) == ImageFailureClass.Stopping)
                                {
                                    // Of the stopping codes, only "forbidden" gets its own stop
                                    // reason. Every other stopping code is reported as Offline.
                                    _stop = code == "forbidden" ? ImportStopReason.Forbidden : ImportStopReason.Offline;
                                    return;
                                }
                                else
                                {
                                    left = Defer(viewpoint, imageName, imageFile, code);
                                }
                            }
                        }

                        // This is counted whatever the upload's outcome, including failures and
                        // deferrals, so ImagesDone can still reach ImagesTotal.
                        _imagesDone++;
                        ReportProgress();

                        if (left)
                        {
                            // The viewpoint waits for a replay.
                            continue;
                        }
                    }

                    viewpointRows.Add(new Item(ImportWriteBodies.ViewpointRow(viewpoint, topicId, org, _me, snapshotKey, thumbKey), topic, viewpoint.Id, viewpoint.Guid));
                }
            }

            await InsertRowsAsync(ImportTable.Viewpoint, viewpointRows, ImportBatching.ViewpointRowsPerRequest).ConfigureAwait(false);
            if (_stop != ImportStopReason.Completed)
            {
                return;
            }

            var commentRows = new List<Item>();
            foreach (var topic in unit)
            {
                // A dead topic's comments are left where they are: the failure above already explains why.
                if (_dead.Contains(topic.Id))
                {
                    continue;
                }

                var topicId = _topicIds[topic.Id];
                foreach (var comment in topic.Comments)
                {
                    var viewpointId = comment.ViewpointId;
                    var lost = false;
                    // _viewpointIds only holds viewpoints that failed (null) or were taken over
                    // from the server (their existing id). Any other comment keeps the planned
                    // viewpoint id, which is the id its viewpoint row was written with.
                    if (viewpointId != null && _viewpointIds.TryGetValue(viewpointId.Value, out var actualViewpointId))
                    {
                        // A viewpoint that failed leaves its comment without a home.
                        lost = actualViewpointId == null;
                        viewpointId = actualViewpointId;
                    }

                    // The deferred check uses the comment's original viewpoint id, because the
                    // lookup above may already have replaced viewpointId.
                    if (lost || (comment.ViewpointId != null && _deferred.Contains(comment.ViewpointId.Value)))
                    {
                        Name(ImportFailureKind.Comment, topic.Title, "deferred_comment");
                        continue;
                    }

                    commentRows.Add(new Item(ImportWriteBodies.CommentRow(comment, topicId, org, _me, viewpointId), topic, comment.Id, comment.Guid));
                }
            }

            await InsertRowsAsync(ImportTable.Comment, commentRows, ImportBatching.CommentRowsPerRequest).ConfigureAwait(false);
        }

        /// <summary>Leaves a viewpoint whose picture could not be written for the rerun instead of dropping the markup. True.</summary>
        private bool Defer(PlannedViewpoint viewpoint, string imageName, string imageFile, string? code)
        {
            Log.Warning<Guid, string?>("BCF import: image of viewpoint {Guid} not stored ({Code}) - the viewpoint is left for a replay", viewpoint.Guid, code);
            Name(ImportFailureKind.Viewpoint, imageName, "deferred_viewpoint", imageFile);
            _deferred.Add(viewpoint.Id);
            return true;
        }

        // ---------------------------------------------------------------- rows

        /// <summary>
        /// Writes one table's rows in batches of at most <paramref name="maxRows"/>; a batch whose failure can be blamed on
        /// a row is written again one row at a time.
        /// </summary>
        private async Task InsertRowsAsync(ImportTable table, List<Item> planned, int maxRows)
        {
            var items = new List<Item>(planned.Count);
            var bodies = new List<JObject>(planned.Count);
            foreach (var item in planned)
            {
                if (!ImportBatching.FitsAlone(item.Row, MaxRowBytes))
                {
                    Failed(table, item, "row_too_large");
                }
                else
                {
                    items.Add(item);
                    bodies.Add(item.Row);
                }
            }

            var next = 0;
            // items and bodies were filled together, so position i in one is position i in the
            // other. The runs come back in order, which lets a running offset find each run's
            // items. For example, 60 rows with at most 25 per batch give runs of 25, 25 and 10
            // starting at 0, 25 and 50.
            foreach (var run in ImportBatching.Runs(bodies, maxRows, MaxRowBytes))
            {
                // The run starts where the previous one ended in the list of items.
                var first = next;
                // next is moved on before the stop check, so an early return never leaves the
                // offset behind the runs.
                next += run.Count;
                if (StopAsked())
                {
                    return;
                }

                // The detail is ignored here. Only a single-row write acts on it.
                var verdict = Read(await _sink.InsertAsync(table, run, None).ConfigureAwait(false), run.Count, out var code, out _);
                switch (verdict)
                {
                    case Answer.Written:
                        for (var offset = 0; offset < run.Count; offset++)
                        {
                            Wrote(table, items[first + offset]);
                        }

                        break;
                    case Answer.Offline:
                        _stop = ImportStopReason.Offline;
                        return;
                    case Answer.Forbidden:
                        _stop = ImportStopReason.Forbidden;
                        return;
                    case Answer.Refused:
                        // A refused batch is reported under the title of its first row only,
                        // because the server did not blame any single row.
                        Name(KindOf(table), items[first].Topic.Title, code);
                        _stop = ImportInsertVerdicts.StopOf(code);
                        return;
                    default:
                        // Each row gets its own chance, so the one that was refused is the one that says so.
                        for (var index = 0; index < run.Count; index++)
                        {
                            await InsertAloneAsync(table, items[first + index]).ConfigureAwait(false);
                            if (_stop != ImportStopReason.Completed)
                            {
                                return;
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Writes one row. A topic whose assignee or creation date the server turns away is sent again once without it.
        /// </summary>
        private async Task InsertAloneAsync(ImportTable table, Item item)
        {
            var row = item.Row;
            var withoutAssignee = false;
            var withoutCreatedAt = false;
            while (true)
            {
                if (StopAsked())
                {
                    return;
                }

                // The count sent is 1, so a reply of 0 rows comes back as RowShaped with
                // "short_insert". It then falls through the switch and is recorded as a failure.
                switch (Read(await _sink.InsertAsync(table, new JArray(row), None).ConfigureAwait(false), 1, out var code, out var detail))
                {
                    case Answer.Written:
                        Wrote(table, item);
                        if (withoutAssignee)
                        {
                            // Comes after the confirmation, so a row that then fails for another reason is not listed as
                            // unimported as well as failed.
                            _unmatched.Add(new UnmatchedAssignee { TopicTitle = item.Topic.Title ?? "", FileValue = item.Topic.AssigneeFileValue ?? "" });
                        }

                        return;
                    case Answer.Offline:
                        _stop = ImportStopReason.Offline;
                        return;
                    case Answer.Forbidden:
                        _stop = ImportStopReason.Forbidden;
                        return;
                    case Answer.Refused:
                        Name(KindOf(table), item.Topic.Title, code);
                        _stop = ImportInsertVerdicts.StopOf(code);
                        return;
                }

                // 23505 is the PostgreSQL code for a unique violation: a row with this guid
                // already exists.
                if (code == "23505")
                {
                    await ExplainUniqueViolationAsync(table, item).ConfigureAwait(false);
                    return;
                }

                // Each column can be dropped only once, so a single row is sent at most three
                // times.
                if (table == ImportTable.Topic && code == "bad_value")
                {
                    // The server names the value it would not take; the column is left out, once, and the row goes again.
                    if (detail == "assigned_to" && !withoutAssignee)
                    {
                        row = ImportWriteBodies.WithoutAssignee(row);
                        withoutAssignee = true;
                        continue;
                    }

                    if (detail == "created_at" && !withoutCreatedAt)
                    {
                        row = ImportWriteBodies.WithoutCreatedAt(row);
                        withoutCreatedAt = true;
                        continue;
                    }
                }

                Failed(table, item, code);
                return;
            }
        }

        /// <summary>A row under the same guid is already there: taken over when it sits under the same parent, otherwise a failure.</summary>
        private async Task ExplainUniqueViolationAsync(ImportTable table, Item item)
        {
            // Topics are searched within the organisation and must sit under this BCF session to
            // be taken over. Viewpoints and comments are searched within their topic, and the same
            // topic is also the parent they must match.
            var owningId = table == ImportTable.Topic ? _target.OrgId : _topicIds[item.Topic.Id];
            var parent = table == ImportTable.Topic ? _target.BcfId : owningId;
            switch (await _sink.FindAsync(table, owningId, item.Guid, None).ConfigureAwait(false))
            {
                // Already in the project from an answer this app never saw: the link takes what is already there and
                // nothing is resent.
                case DataResult<ImportExistingRow>.Ok { Value: { } probe } when probe.Id != Guid.Empty:
                    if (probe.ParentId == parent)
                    {
                        _alreadyThere++;
                        _confirmed = true;
                        if (table == ImportTable.Topic)
                        {
                            // Later units look topics up in _topicIds, so from here on their
                            // viewpoints and comments attach to the existing row.
                            _topicIds[item.PlannedId] = probe.Id;
                        }
                        else if (table == ImportTable.Viewpoint)
                        {
                            _viewpointIds[item.PlannedId] = probe.Id;
                            TakeStored(item.PlannedId);
                        }
                    }
                    else
                    {
                        // Left where it is: the other copy is never touched by an import.
                        Failed(table, item, table == ImportTable.Topic ? "guid_elsewhere" : "23505");
                    }

                    break;
                case DataResult<ImportExistingRow>.Offline:
                    _stop = ImportStopReason.Offline;
                    break;
                case DataResult<ImportExistingRow>.Forbidden:
                    _stop = ImportStopReason.Forbidden;
                    break;
                default:
                    Failed(table, item, "23505");
                    break;
            }
        }

        // ---------------------------------------------------------------- closing out

        /// <summary>
        /// Removes a session this import created when nothing was written into it. Whether that is allowed is decided by
        /// the run rules and the session's state on the server.
        /// </summary>
        public async Task SettleNewSessionAsync()
        {
            // Only a session created by this import, with nothing confirmed in it, is ever a
            // candidate for removal.
            if (!_target.IsNewSession || _confirmed)
            {
                return;
            }

            // If the run rules refuse removal, or the delete answers badly, this value is what the
            // report shows.
            _removal = SessionRemoval.Failed;
            if (ImportRunRules.MayRemoveNewSession(_sink.MayWriteTo(_target.OrgId), _target.UserId, _sink.CurrentUserId, _stop))
            {
                // No guids are passed, so this asks only about the session's own state.
                var state = await _sink.ReadSessionStateAsync(_target.OrgId, _target.BcfId, System.Array.Empty<Guid>(), None).ConfigureAwait(false);
                var blocked = ImportRunRules.RemovalBlockedBy(state);
                if (blocked != null)
                {
                    _removal = blocked.Value;
                    return;
                }

                var removed = await _sink.DeleteSessionAsync(_target.BcfId, None).ConfigureAwait(false);
                _removal = ImportRunRules.RemovalOf(removed);
            }
        }

        /// <summary>Records that the run was stopped by an exception.</summary>
        public void StopOnException()
        {
            Name(ImportFailureKind.Topic, "", ExceptionCode);
            // The stop reason comes from the run rules given the stop already recorded, so an
            // earlier, more specific reason can shape the result.
            _stop = ImportRunRules.StopAfterException(_stop);
        }

        /// <summary>Removing the session threw, and that is said in the report.</summary>
        public void RemovalThrew()
        {
            _removal = SessionRemoval.Failed;
        }

        /// <summary>Builds the report; the failures are decided here so nothing is decided twice.</summary>
        public BcfImportReport Report()
        {
            // NameOrphans is guarded by a flag, so calling Report twice does not list orphans
            // twice.
            NameOrphans();
            return new BcfImportReport
            {
                TopicsCreated = _topicsCreated,
                TopicsCompleted = _completed.Count,
                ViewpointsAdded = _viewpointsAdded,
                CommentsAdded = _commentsAdded,
                ImagesSent = _imagesSent,
                AlreadyThere = _alreadyThere,
                Failures = _failures,
                Ignored = _plan.Ignored ?? new List<IgnoredTopic>(),
                UnmatchedAssignees = _unmatched,
                Stop = _stop,
                WroteAnything = _confirmed,
                IsNewSession = _target.IsNewSession,
                Removal = _removal
            };
        }

        /// <summary>An uploaded image whose row never came back is not in the database, so it is named here as well.</summary>
        private void NameOrphans()
        {
            if (_orphansNamed)
            {
                return;
            }

            _orphansNamed = true;
            foreach (var pending in _stored)
            {
                Name(ImportFailureKind.Image, pending.Value.Name, "image_orphan", pending.Value.File);
            }

            _stored.Clear();
        }

        /// <summary>Drops the pending image name for a viewpoint whose row did go in; true when there was one.</summary>
        private bool TakeStored(Guid plannedViewpointId)
        {
            for (var index = 0; index < _stored.Count; index++)
            {
                if (_stored[index].Key != plannedViewpointId)
                {
                    continue;
                }

                _stored.RemoveAt(index);
                // Only the first entry is removed, since each planned viewpoint is stored at most
                // once per run.
                return true;
            }

            return false;
        }

        private void Wrote(ImportTable table, Item item)
        {
            _confirmed = true;
            switch (table)
            {
                case ImportTable.Topic:
                    _topicsCreated++;
                    break;
                case ImportTable.Viewpoint:
                    _viewpointsAdded++;
                    if (TakeStored(item.PlannedId))
                    {
                        _imagesSent++;
                    }

                    // A topic that is being completed rather than created counts as completed once
                    // any of its viewpoints or comments is written.
                    if (item.Topic.Action == PlannedAction.Complete)
                    {
                        _completed.Add(item.Topic.Id);
                    }

                    break;
                default:
                    _commentsAdded++;
                    if (item.Topic.Action == PlannedAction.Complete)
                    {
                        _completed.Add(item.Topic.Id);
                    }

                    break;
            }
        }

        private void Failed(ImportTable table, Item item, string code)
        {
            Name(KindOf(table), item.Topic.Title, code);
            if (table == ImportTable.Topic)
            {
                // A topic that never went in cannot carry its viewpoints or comments either; they are skipped.
                _dead.Add(item.PlannedId);
            }
            else if (table == ImportTable.Viewpoint)
            {
                // null marks the viewpoint as failed, so comments that point at it are reported as
                // "deferred_comment" instead of being written.
                _viewpointIds[item.PlannedId] = null;
            }
        }

        private void Name(ImportFailureKind kind, string? name, string code, string file = "")
        {
            _failures.Add(new ImportFailure { Kind = kind, Name = name ?? "", Code = code, File = file });
        }

        /// <summary>
        /// Reads one image out of the archive. No reader, a read error and no bytes all come back the same way: nothing there. The reason
        /// is <em>"unreadable"</em> unless the reader names one itself.
        /// </summary>
        private byte[]? ReadImage(BcfArchiveImage image, out string failure)
        {
            // This is the default reason. It is kept whenever the reader is missing, throws,
            // returns null, or gives no code of its own.
            failure = "unreadable";
            if (_readImage == null)
            {
                return null;
            }

            BcfImageRead read;
            try
            {
                // At most 64 MB per image.
                read = _readImage(image.EntryName, 67108864L);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "BCF import: an image could not be read from the archive");
                return null;
            }

            if (read == null)
            {
                return null;
            }

            if (read.Bytes != null)
            {
                return read.Bytes;
            }

            if (!string.IsNullOrWhiteSpace(read.FailureCode))
            {
                failure = read.FailureCode!;
            }

            return null;
        }

        /// <summary>Reports how far the run has got; a listener that throws loses one figure, not the run.</summary>
        private void ReportProgress()
        {
            if (_progress == null)
            {
                return;
            }

            try
            {
                // Reading the plan's topic count on every report stays correct because the plan is
                // never changed during the run.
                _progress.Report(new ImportProgress
                {
                    TopicsDone = _topicsDone,
                    TopicsTotal = _plan.Topics.Count,
                    ImagesDone = _imagesDone,
                    ImagesTotal = _imagesTotal
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "BCF import: the progress listener threw");
            }
        }

        // ---------------------------------------------------------------- classification

        /// <summary>
        /// Classifies a write answer. Written means every row went in, a short count or a failure the server can pin on a
        /// row means one row at a time, Offline and Forbidden stop the run, and anything else is a refusal of the batch.
        /// </summary>
        private static Answer Read(DataResult<int> verdict, int sent, out string code, out string detail)
        {
            code = "";
            detail = "";
            switch (verdict)
            {
                case DataResult<int>.Ok { Value: { } wrote }:
                    // A count that differs from the number of rows sent is treated as row-shaped,
                    // so the batch is replayed one row at a time.
                    if (wrote != sent)
                    {
                        code = "short_insert";
                        return Answer.RowShaped;
                    }

                    return Answer.Written;
                case DataResult<int>.Offline:
                    return Answer.Offline;
                case DataResult<int>.Forbidden:
                    return Answer.Forbidden;
                case DataResult<int>.Failed failed:
                    // A failure without a code is reported as an unexpected answer rather than
                    // with an empty code.
                    code = string.IsNullOrWhiteSpace(failed.Code) ? UnexpectedAnswer : failed.Code;
                    detail = failed.Detail ?? "";
                    if (!ImportInsertVerdicts.IsRowAttributable(code))
                    {
                        return Answer.Refused;
                    }

                    return Answer.RowShaped;
                default:
                    // Any other outcome is not taken for a success.
                    code = UnexpectedAnswer;
                    return Answer.Refused;
            }
        }

        private static ImportFailureKind KindOf(ImportTable table)
        {
            return table switch
            {
                ImportTable.Viewpoint => ImportFailureKind.Viewpoint,
                ImportTable.Topic => ImportFailureKind.Topic,
                _ => ImportFailureKind.Comment
            };
        }
    }

    private enum Answer
    {
        /// <summary>All of the batch was written.</summary>
        Written,
        /// <summary>Nothing was written: no connection.</summary>
        Offline,
        /// <summary>Nothing was written: not allowed, and retrying the same call would say so again.</summary>
        Forbidden,
        /// <summary>The failure can be pinned on a row: one row at a time.</summary>
        RowShaped,
        /// <summary>The batch was refused as a whole or its reply was unusable: the run stops.</summary>
        Refused
    }
}
