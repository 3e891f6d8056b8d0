/*
 * Serves BCF topics, comments, viewpoints and history straight from the lists held by a shared
 * MockData instance, reading and mutating them in place. Reads filter by project, BCF file or
 * topic and sort by creation time, while writes check their input, stamp the current member and
 * clock time, and most of them insert a history entry at index 0 so History stays newest-first.
 * Creating or deleting a topic ends with RenumberRefs on the whole store. Every public method
 * first awaits MockLatency.WaitAsync and reports expected failures as a DataResult variant.
 */
using System.Linq;
using Production.Models;

namespace Production.Services.Data.Mock;

/// <summary>
/// In-memory BCF topic source over the shared <see cref="MockData"/> store. Comments
/// append, never edit; history appends only. History entries are recorded on add-topic,
/// status, priority and assignee changes, added comments and added viewpoints. Header
/// writes are dated and mock-token-checked, viewpoint adds are idempotent on client GUID,
/// viewpoint removal is author-gated, cascade-delete is forbidden for modeleurs,
/// and failures surface as Result rather than exceptions.
/// </summary>
public sealed class MockBcfTopicSource : IBcfTopicSource
{
    private readonly MockData _data;
    /// <summary>
    /// Handed to MockLatency.WaitAsync at the start of every public method.
    /// </summary>
    private readonly bool _latency;

    public MockBcfTopicSource(MockData data, bool latency = true) { _data = data; _latency = latency; }

    public async Task<DatedRead<BcfTopic>> GetTopicsAsync(Guid projectId, Guid bcfId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // Topics come back newest-first, each with a thumbnail key attached when one can be
        // derived.
        var topics = _data.Topics
            .Where(t => t.ProjectId == projectId && t.BcfId == bcfId)
            .OrderByDescending(t => t.CreatedAt)
            .Select(WithThumbnail)
            .ToList();
        return DatedRead.Live(topics);
    }

    /// <summary>
    /// Denormalised thumbnail key, derived from the topic's viewpoints and comments.
    /// </summary>
    private BcfTopic WithThumbnail(BcfTopic topic)
    {
        // Each topic scans the full viewpoint and comment lists, so listing costs topics times
        // (viewpoints plus comments); the sequences are passed unsorted.
        var key = Viewpoints.PlatePartition.ThumbnailKey(
            _data.Viewpoints.Where(v => v.TopicId == topic.Id),
            _data.Comments.Where(c => c.TopicId == topic.Id));
        // A null key returns the stored topic unchanged.
        return key == null ? topic : topic.WithThumbnail(key);
    }

    public async Task<BcfTopicDetail> GetTopicDetailAsync(Guid topicId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // An unknown id still returns a detail object: Topic is null and the three filtered lists
        // are empty.
        var topic = _data.Topics.FirstOrDefault(t => t.Id == topicId);
        // Comments and viewpoints are ordered oldest-first, but history is ordered newest-first.
        return new BcfTopicDetail
        {
            Topic = topic,
            Comments = _data.Comments.Where(c => c.TopicId == topicId).OrderBy(c => c.CreatedAt).ToList(),
            Viewpoints = _data.Viewpoints.Where(v => v.TopicId == topicId).OrderBy(v => v.CreatedAt).ToList(),
            History = _data.History.Where(h => h.TopicId == topicId).OrderByDescending(h => h.At).ToList(),
        };
    }

    public async Task<DataResult<BcfTopic>> CreateTopicAsync(BcfTopicDraft draft, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // A blank or whitespace-only title fails before anything is written; a valid title is
        // stored trimmed.
        if (string.IsNullOrWhiteSpace(draft.Title)) return new DataResult<BcfTopic>.Failed("title_required");
        var now = _data.Clock.Now;
        var id = Guid.NewGuid();
        var topic = new BcfTopic
        {
            // Id == Guid: the topic id doubles as the client GUID.
            Id = id, OrgId = draft.OrgId, ProjectId = draft.ProjectId, Guid = id,
            Title = draft.Title.Trim(), Description = draft.Description, TopicType = draft.TopicType,
            LotCode = draft.TopicType,
            TopicStatus = BcfTopicStatus.Open, Priority = draft.Priority, AssignedTo = draft.AssignedTo, DueDate = draft.DueDate,
            CreatedBy = _data.CurrentMember.UserId, CreatedAt = now, UpdatedAt = now,
            UpdatedAtToken = MockData.UpdatedAtTokenFor(now), UpdatedBy = _data.CurrentMember.UserId,
            Origin = draft.Origin,
            // Provenance grain.
            BcfId = draft.BcfId, Ref = "BCF-000", ModelName = draft.ModelName, RevitVersion = draft.RevitVersion,
        };
        // The topic is stored with the placeholder Ref set above, and its Created entry goes to
        // the front of History.
        _data.Topics.Add(topic);
        _data.History.Insert(0, new BcfHistoryEntry
        {
            TopicId = id, Kind = BcfHistoryKind.Created, ActorId = topic.CreatedBy, At = now,
        });
        _data.RenumberRefs();
        // Re-reads the topic from the list instead of returning the local object, so the caller
        // gets the list's entry after RenumberRefs has run.
        return new DataResult<BcfTopic>.Ok(_data.Topics.First(t => t.Id == id));
    }

    public async Task<DataResult<BcfTopic>> UpdateTopicHeaderAsync(BcfTopicHeaderPatch patch,
        string expectedUpdatedAtToken, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // A missing topic yields NotFound before the token is checked.
        var idx = _data.Topics.FindIndex(t => t.Id == patch.TopicId);
        if (idx < 0) return new DataResult<BcfTopic>.NotFound();
        var current = _data.Topics[idx];
        // The token comparison is ordinal and exact; on mismatch the Conflict carries the stored
        // topic, not the patch.
        if (!string.Equals(current.UpdatedAtToken, expectedUpdatedAtToken, StringComparison.Ordinal))
            return new DataResult<BcfTopic>.Conflict(current);

        // UpdatedAt must move forward even on fast consecutive calls, so the
        // optimistic-lock token stays unique.
        var now = _data.Clock.Now > current.UpdatedAt.AddSeconds(1)
            ? _data.Clock.Now
            : current.UpdatedAt.AddSeconds(1);
        // Title and TopicType are kept from the stored topic; status, priority, assignee and due
        // date come from the patch. Example: stored UpdatedAt is 19:42:00 and the clock reads
        // 19:42:00, which is not later, so now is 19:42:01 and the next patch gets 19:42:02.
        var updated = current.With(patch.TopicStatus, patch.Priority, current.Title, current.TopicType,
            assignedTo: patch.AssignedTo, dueDate: patch.DueDate, updatedAt: now,
            updatedBy: _data.CurrentMember.UserId)
            .WithUpdatedAtToken(MockData.UpdatedAtTokenFor(now));
        _data.Topics[idx] = updated;

        // Each changed field gets its own entry, all stamped with the new UpdatedAt, and a
        // due-date change gets none. Because each is inserted at index 0, when status, priority
        // and assignee all change, the assignee entry ends up first.
        if (current.TopicStatus != patch.TopicStatus)
            _data.History.Insert(0, new BcfHistoryEntry
            {
                TopicId = patch.TopicId, Kind = BcfHistoryKind.StatusChanged, Payload = BcfEnums.ToStored(patch.TopicStatus),
                ActorId = _data.CurrentMember.UserId, At = updated.UpdatedAt,
            });
        if (current.Priority != patch.Priority)
            _data.History.Insert(0, new BcfHistoryEntry
            {
                TopicId = patch.TopicId, Kind = BcfHistoryKind.PriorityChanged, Payload = BcfEnums.ToStored(patch.Priority),
                ActorId = _data.CurrentMember.UserId, At = updated.UpdatedAt,
            });
        if (current.AssignedTo != patch.AssignedTo)
            _data.History.Insert(0, new BcfHistoryEntry
            {
                TopicId = patch.TopicId, Kind = BcfHistoryKind.AssigneeChanged, Payload = patch.AssignedTo?.ToString(),
                ActorId = _data.CurrentMember.UserId, At = updated.UpdatedAt,
            });
        return new DataResult<BcfTopic>.Ok(updated);
    }

    public async Task<DataResult<BcfComment>> AddCommentAsync(Guid topicId, string body, Guid? viewpointId,
        CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // The body is checked before the topic lookup, so a blank body on an unknown topic returns
        // Failed rather than NotFound.
        if (string.IsNullOrWhiteSpace(body)) return new DataResult<BcfComment>.Failed("body_required");
        if (_data.Topics.All(t => t.Id != topicId)) return new DataResult<BcfComment>.NotFound();
        var now = _data.Clock.Now;
        var comment = new BcfComment
        {
            Id = Guid.NewGuid(),
            TopicId = topicId,
            Guid = Guid.NewGuid(), // Revit-authored comments need a GUID
            // Ownership: the signed-in author, same as every other write path.
            AuthorId = _data.CurrentMember.UserId,
            Body = body.Trim(),
            ViewpointId = viewpointId,
            CreatedAt = now,
            Origin = BcfOrigin.Revit,
        };
        _data.Comments.Add(comment);
        // The entry's actor is the comment author, which is the current member.
        _data.History.Insert(0, new BcfHistoryEntry
        {
            TopicId = topicId, Kind = BcfHistoryKind.CommentAdded, ActorId = comment.AuthorId, At = now,
        });
        return new DataResult<BcfComment>.Ok(comment);
    }

    public async Task<DataResult<BcfViewpoint>> AddViewpointAsync(BcfViewpointDraft draft, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // Checks run in order: null draft, unknown topic, empty snapshot key, duplicate GUID. The
        // first one that fails decides the result.
        if (draft == null) return new DataResult<BcfViewpoint>.Failed("draft_required");
        if (_data.Topics.All(t => t.Id != draft.TopicId)) return new DataResult<BcfViewpoint>.NotFound();
        if (string.IsNullOrEmpty(draft.SnapshotKey)) return new DataResult<BcfViewpoint>.Failed("snapshot_required");
        // Idempotent on the client-minted GUID: a retried upload of
        // the same instance is the same server change, not a duplicate.
        if (_data.Viewpoints.Any(v => v.Guid == draft.Guid)) return new DataResult<BcfViewpoint>.Failed("already_exists");
        var viewpoint = new BcfViewpoint
        {
            Id = Guid.NewGuid(), TopicId = draft.TopicId, Guid = draft.Guid,
            Camera = draft.Camera, Components = draft.Components, SnapshotKey = draft.SnapshotKey,
            CreatedBy = _data.CurrentMember.UserId, // server-stamped, not the locally-filled member row
            CreatedAt = _data.Clock.Now, Label = draft.Label, SortOrder = draft.SortOrder,
        };
        _data.Viewpoints.Add(viewpoint);
        // Attaching a Revit viewpoint records history — the timeline
        // is where a field deviation becomes visible.
        _data.History.Insert(0, new BcfHistoryEntry
        {
            TopicId = draft.TopicId, Kind = BcfHistoryKind.ViewpointAdded,
            ActorId = viewpoint.CreatedBy, At = viewpoint.CreatedAt,
        });
        return new DataResult<BcfViewpoint>.Ok(viewpoint);
    }

    public async Task<DataResult<Unit>> RemoveViewpointAsync(Guid topicId, Guid viewpointGuid, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // Both the topic and the GUID must match, so a GUID that belongs to another topic gives
        // NotFound.
        var index = _data.Viewpoints.FindIndex(v => v.TopicId == topicId && v.Guid == viewpointGuid);
        if (index < 0) return new DataResult<Unit>.NotFound();
        // Author-only: admins moderate comments, not someone else's working state.
        if (_data.Viewpoints[index].CreatedBy != _data.CurrentMember.UserId)
            return new DataResult<Unit>.Forbidden("not_author");
        // Removal writes no history entry.
        _data.Viewpoints.RemoveAt(index);
        return new DataResult<Unit>.Ok(Unit.Value);
    }

    public async Task<DataResult<Unit>> DeleteTopicAsync(Guid topicId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        var index = _data.Topics.FindIndex(t => t.Id == topicId);
        // An unknown topic returns NotFound even for a modeleur, since the role is checked only
        // after the lookup.
        if (index < 0) return new DataResult<Unit>.NotFound();
        // Server-enforced: modeleurs never own a topic and never cascade-delete one
        // they could not recreate.
        if (_data.CurrentMember.Role == "modeleur") return new DataResult<Unit>.Forbidden("forbidden_role");
        // The topic goes first, then every comment, viewpoint and history entry keyed to its id,
        // so no rows are left pointing at a missing topic.
        _data.Topics.RemoveAt(index);
        _data.Comments.RemoveAll(c => c.TopicId == topicId);
        _data.Viewpoints.RemoveAll(v => v.TopicId == topicId);
        _data.History.RemoveAll(h => h.TopicId == topicId);
        // Refs are renumbered after the removal, so the remaining topics' Ref values may change.
        _data.RenumberRefs();
        return new DataResult<Unit>.Ok(Unit.Value);
    }
}
