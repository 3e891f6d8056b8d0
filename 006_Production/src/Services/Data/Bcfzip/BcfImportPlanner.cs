/*
 * Turns a parsed BCF archive into an import plan for one session: each file topic becomes a topic
 * to create, a known topic to complete with viewpoints and comments it lacks, or an ignored entry
 * with a reason. Plan walks the archive once and hands each topic to a single Work instance. That
 * instance collects ignored topics, header differences, notices and unmatched assignees across the
 * whole run, and Plan copies those lists into the result. Work draws every new id from the
 * supplied generator and resolves every date against the supplied instant, so the same inputs and
 * id sequence give the same plan.
 */
using Production.Services.Data.Viewpoints;

namespace Production.Services.Data.Bcfzip;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Production.Models;

public static class BcfImportPlanner
{
    public const string UntitledTitle = "(sans titre)";
    private const string DayFormat = "yyyy-MM-dd";

    /// <summary>
    /// Decides what every topic in a readable archive means for this session.
    /// </summary>
    public static BcfImportPlan Plan(BcfArchive archive, ImportSessionState state,
        ImportCatalogue catalogue, IReadOnlyList<SqmMember> directory, ImportMappingTable mapping,
        DateTimeOffset now, Func<Guid> newId)
    {
        // The directory argument is not checked here; AssigneeMatching.Match and OurAssignee
        // receive it as given, and OurAssignee skips its lookup when it is null.
        if (archive == null) throw new ArgumentNullException(nameof(archive));
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (catalogue == null) throw new ArgumentNullException(nameof(catalogue));
        if (mapping == null) throw new ArgumentNullException(nameof(mapping));
        if (newId == null) throw new ArgumentNullException(nameof(newId));

        // Index of the session's topics by Guid; when the state lists a Guid twice, the first row
        // is kept and later ones are never consulted.
        var known = new Dictionary<Guid, ImportKnownTopic>();
        foreach (var topic in state.Topics)
        {
            if (topic == null) continue;
            if (!known.ContainsKey(topic.Guid)) known[topic.Guid] = topic;
        }

        // Guids held outside this session; a file topic with one of these is ignored rather than
        // created, unless this session also knows it.
        var held = new HashSet<Guid>(state.GuidsElsewhere);
        var work = new Work(catalogue, directory, mapping, now, newId);

        var seen = new HashSet<Guid>();
        var toCreate = new List<PlannedTopic>();
        var toComplete = new List<PlannedTopic>();

        // File totals count every non-null entry, including topics later ignored for a bad or
        // repeated Guid, so they describe the file rather than the plan.
        int topicsInFile = 0, viewpointsInFile = 0, commentsInFile = 0, imagesInFile = 0;
        int knownInSession = 0;

        foreach (var topic in archive.Topics)
        {
            if (topic == null) continue;

            topicsInFile++;
            viewpointsInFile += topic.Viewpoints.Count(v => v != null);
            commentsInFile += topic.Comments.Count(c => c != null);
            imagesInFile += topic.Viewpoints.Count(v => v?.Image != null);

            // A topic whose Guid cannot be normalised is ignored before the duplicate check, so it
            // never occupies a slot in seen.
            if (!ImportGuids.TryNormalise(topic.RawGuid, out var guid))
            {
                work.Ignore(topic, IgnoreReason.BadGuid);
                continue;
            }

            if (!seen.Add(guid))
            {
                // A copy of the same file, or a hand-stitched one: first one in the
                // file is the one taken.
                work.Ignore(topic, IgnoreReason.DuplicateInFile);
                continue;
            }

            // The session check runs before the elsewhere check, so a Guid that is both known here
            // and held elsewhere is completed, not ignored.
            if (known.TryGetValue(guid, out var row))
            {
                knownInSession++;
                // Differences are recorded for every known topic, even when the completion below
                // turns out empty and is dropped.
                work.Compare(topic, row);

                var completion = work.Complete(topic, row);
                // A known topic with no new viewpoint or comment adds nothing to the plan, though
                // its differences and notices remain.
                if (completion.Viewpoints.Count > 0 || completion.Comments.Count > 0)
                    toComplete.Add(completion);
                continue;
            }

            if (held.Contains(guid))
            {
                work.Ignore(topic, IgnoreReason.HeldElsewhere);
                continue;
            }

            toCreate.Add(work.Create(topic, guid));
        }

        // Created topics come first, oldest creation instant first and undated ones last; LINQ
        // ordering is stable, so ties keep file order. Completions follow in file order.
        var merged = toCreate
            .OrderBy(t => t.CreatedAt == null ? 1 : 0)
            .ThenBy(t => t.CreatedAt ?? DateTimeOffset.MinValue)
            .Concat(toComplete)
            .ToList();

        return new BcfImportPlan
        {
            Topics = merged,
            Ignored = work.Ignored,
            Differences = work.Differences,
            Notices = work.Notices,
            UnmatchedAssignees = work.Unmatched,
            Counts = new ImportPlanCounts
            {
                FileTopics = topicsInFile,
                FileViewpoints = viewpointsInFile,
                FileComments = commentsInFile,
                FileImages = imagesInFile,
                ToCreate = toCreate.Count,
                KnownInSession = knownInSession,
                IgnoredElsewhere = work.Ignored.Count(i => i.Reason == IgnoreReason.HeldElsewhere),
                IgnoredInvalid = work.Ignored.Count(i => i.Reason != IgnoreReason.HeldElsewhere),
                ViewpointsToAdd = merged.Sum(t => t.Viewpoints.Count),
                CommentsToAdd = merged.Sum(t => t.Comments.Count),
                ImagesToSend = merged.Sum(t => t.Viewpoints.Count(v => v.Image != null)),
                EmptyComments = work.EmptyComments,
                DatesReplaced = toCreate.Count(t => t.CreatedAt == null) + merged.Sum(t => t.Comments.Count(c => c.CreatedAt == null)),
                AssigneesUnmatched = work.Unmatched.Count,
            },
        };
    }

    /// <summary>
    /// Plan-time work shared by topics being created and topics being completed.
    /// </summary>
    private sealed class Work
    {
        /// <summary>
        /// Read-only inputs shared by every topic; the public lists below accumulate across all
        /// topics of one Plan call.
        /// </summary>
        private readonly ImportCatalogue _catalogue;
        private readonly IReadOnlyList<SqmMember> _directory;
        private readonly ImportMappingTable _mapping;
        private readonly DateTimeOffset _now;
        private readonly Func<Guid> _newId;

        public Work(ImportCatalogue catalogue, IReadOnlyList<SqmMember> directory, ImportMappingTable mapping,
            DateTimeOffset now, Func<Guid> newId)
        {
            _catalogue = catalogue;
            _directory = directory;
            _mapping = mapping;
            _now = now;
            _newId = newId;
        }

        public List<IgnoredTopic> Ignored { get; } = new List<IgnoredTopic>();
        public List<HeaderDifference> Differences { get; } = new List<HeaderDifference>();
        public List<PlanNotice> Notices { get; } = new List<PlanNotice>();
        public List<UnmatchedAssignee> Unmatched { get; } = new List<UnmatchedAssignee>();
        public int EmptyComments { get; private set; }

        /// <summary>
        /// The raw Guid is kept as cleaned text, so a topic ignored for a bad Guid still shows what
        /// the file held.
        /// </summary>
        public void Ignore(BcfArchiveTopic topic, IgnoreReason reason) =>
            Ignored.Add(new IgnoredTopic
            {
                Title = Clean(topic.Title) ?? UntitledTitle,
                RawGuid = Clean(topic.RawGuid) ?? "",
                Reason = reason,
            });

        /// <summary>A topic from the file that is not in the project.</summary>
        public PlannedTopic Create(BcfArchiveTopic topic, Guid guid)
        {
            // The topic id is drawn before its viewpoint and comment ids, so the generator is
            // called in the order topic, viewpoints, comments.
            var id = _newId();
            var title = Clean(topic.Title) ?? UntitledTitle;

            var dueRaw = Clean(topic.DueDate);
            var due = ImportDates.Day(dueRaw);
            // A notice is raised only when the file gave non-blank due text that could not be read
            // as a day; a missing due date is silent.
            if (dueRaw != null && due == null) Note(PlanNoticeKind.DueDateUnreadable, title, dueRaw);

            var assignee = Clean(topic.AssignedTo);
            var member = AssigneeMatching.Match(assignee, _directory);
            // An assignee that matches no member is listed and the planned topic stays unassigned,
            // while the file text is kept in AssigneeFileValue.
            if (assignee != null && member == null) Unmatched.Add(new UnmatchedAssignee { TopicTitle = title, FileValue = assignee });

            Children(topic, title, null, out var viewpoints, out var comments);

            return new PlannedTopic
            {
                Action = PlannedAction.Create,
                Id = id,
                Guid = guid,
                Title = title,
                Description = Clean(topic.Description),
                TopicType = _mapping.TypeFor(topic.TopicType),
                StatusKey = _mapping.StatusKeyFor(topic.TopicStatus) ?? "",
                PriorityKey = _mapping.PriorityKeyFor(topic.Priority),
                AssignedTo = member?.UserId,
                AssigneeFileValue = assignee,
                DueDate = due,
                ExternalAuthor = Clean(topic.CreationAuthor),
                CreatedAt = ImportDates.PastInstant(topic.CreationDate, _now),
                Viewpoints = viewpoints,
                Comments = comments,
            };
        }

        /// <summary>A topic from the file that this session already knows.</summary>
        public PlannedTopic Complete(BcfArchiveTopic topic, ImportKnownTopic ours)
        {
            // A blank file title falls back to the title the session already holds, then to the
            // untitled placeholder.
            var title = Clean(topic.Title) ?? Clean(ours.Title) ?? UntitledTitle;
            Children(topic, title, ours, out var viewpoints, out var comments);
            return new PlannedTopic
            {
                Action = PlannedAction.Complete,
                Id = ours.Id,
                Guid = ours.Guid,
                Title = title,
                Viewpoints = viewpoints,
                Comments = comments,
            };
        }

        /// <summary>
        /// What the file holds under a topic, after the checks that need both sides:
        /// what is not already there, what belongs to a viewpoint, what would be
        /// dropped rather than stored.
        /// </summary>
        private void Children(BcfArchiveTopic topic, string title, ImportKnownTopic? ours,
            out List<PlannedViewpoint> viewpoints, out List<PlannedComment> comments)
        {
            // Posição no fim existing da lista — não a contagem.
            var taken = new Dictionary<Guid, Guid>(); // file guid -> id
            // Position for new viewpoints continues past the highest stored SortOrder: stored
            // orders 0, 3 and 7 give 8, not the count 3. A stored order of int.MaxValue is skipped
            // so the increment cannot overflow.
            int nextPosition = 0;
            if (ours != null)
            {
                foreach (var v in ours.Viewpoints)
                    if (v != null)
                {
                    if (!taken.ContainsKey(v.Guid)) taken[v.Guid] = v.Id;
                    if (v.SortOrder >= nextPosition && v.SortOrder < int.MaxValue) nextPosition = v.SortOrder + 1;
                }
            }

            viewpoints = new List<PlannedViewpoint>();
            // Maps each viewpoint planned from this file to its new id, so comments in the same
            // topic can cite it.
            var fileIds = new Dictionary<Guid, Guid>(); // file guid -> id we store it under
            var fileDone = new HashSet<Guid>();
            foreach (var viewpoint in topic.Viewpoints)
            {
                if (viewpoint == null) continue;
                if (!ImportGuids.TryNormalise(viewpoint.RawGuid, out var guid))
                {
                    Note(PlanNoticeKind.ViewpointBadGuid, title, Clean(viewpoint.RawGuid) ?? "");
                    continue;
                }

                // The repeat check runs before the already-stored check, so a Guid listed twice in
                // one topic is reported even when the session already holds it.
                if (!fileDone.Add(guid)) { Note(PlanNoticeKind.DuplicateViewpoint, title, guid.ToString("D")); continue; }
                // A viewpoint already stored is skipped silently and does not consume a position.
                if (taken.ContainsKey(guid)) continue; // already here

                var planned = Storable(viewpoint, guid, title, nextPosition);
                // A viewpoint left with no content is not stored, is absent from fileIds, and any
                // comment citing it loses its citation.
                if (planned == null) continue;

                viewpoints.Add(planned);
                fileIds[guid] = planned.Id;
                // Only stored viewpoints advance the position, so new SortOrders stay contiguous
                // after the existing maximum.
                nextPosition++;
            }

            comments = new List<PlannedComment>();
            var commentIds = new HashSet<Guid>();
            foreach (var comment in topic.Comments)
            {
                if (comment == null) continue;
                if (!ImportGuids.TryNormalise(comment.RawGuid, out var guid))
                {
                    Note(PlanNoticeKind.CommentBadGuid, title, Clean(comment.RawGuid) ?? "");
                    continue;
                }

                if (!commentIds.Add(guid)) { Note(PlanNoticeKind.DuplicateComment, title, guid.ToString("D")); continue; }
                // On a created topic ours is null, the null-conditional yields null, and nothing
                // is treated as already present.
                if (ours?.CommentGuids.Contains(guid) == true) continue; // already here

                var body = Clean(comment.Body);
                // A blank comment is counted, not noted, and its Guid stays in commentIds so a
                // later copy is reported as a duplicate.
                if (body == null) { EmptyComments++; continue; }

                Guid? citing = null;
                if (ImportGuids.TryNormalise(comment.ViewpointRawGuid, out var cited))
                {
                    // A citation resolves first to a viewpoint planned from this file, then to one
                    // the session already stores under that Guid.
                    if (fileIds.TryGetValue(cited, out var toIt)) citing = toIt;
                    else if (taken.TryGetValue(cited, out var already)) citing = already;
                }

                var citationFromFile = Clean(comment.ViewpointRawGuid);
                // Any non-blank citation left unresolved is noted, whether its Guid was unreadable
                // or it names no stored or planned viewpoint.
                if (citing == null && citationFromFile != null) Note(PlanNoticeKind.CitationLost, title, citationFromFile);

                comments.Add(new PlannedComment
                {
                    Id = _newId(),
                    Guid = guid,
                    Body = body,
                    ExternalAuthor = Clean(comment.Author),
                    CreatedAt = ImportDates.PastInstant(comment.Date, _now),
                    ViewpointId = citing,
                });
            }

            // Ordered by the stored instant; comments without one come last.
            comments = comments
                .OrderBy(c => c.CreatedAt == null ? 1 : 0)
                .ThenBy(c => c.CreatedAt ?? DateTimeOffset.MinValue)
                .ToList();
        }

        /// <summary>
        /// Drops parts over their caps, noting each one, and returns null when nothing usable is
        /// left.
        /// </summary>
        private PlannedViewpoint? Storable(BcfArchiveViewpoint viewpoint, Guid guid, string title, int sortOrder)
        {
            var planes = viewpoint.ClippingPlanes;
            // More than 32 clipping planes drops all planes, not just the surplus.
            if (planes.Count > 32)
            {
                Note(PlanNoticeKind.ClippingPlanesTooMany, title, planes.Count.ToString(CultureInfo.InvariantCulture));
                planes = new List<ClippingPlane>();
            }

            var components = viewpoint.Components;
            if (components != null && components.EntryCount > 5000)
            {
                Note(PlanNoticeKind.ComponentsTooMany, title, components.EntryCount.ToString(CultureInfo.InvariantCulture));
                // With more than 5000 entries, only the selection is kept, and only if it has 5000
                // or fewer; otherwise all component data goes.
                components = components.Selection.Count > 5000
                    ? null
                    : new BcfArchiveComponents { Selection = components.Selection };
            }

            if (components != null && components.IsEmpty) components = null;

            var image = viewpoint.Image;
            if (image != null && IsTooLarge(image))
            {
                Note(PlanNoticeKind.ImageTooLarge, title, Clean(image.FileName) ?? "");
                image = null;
            }

            // Pixels is checked only when known; an image of unknown pixel count passes this
            // check.
            if (image != null && image.Pixels.HasValue && image.Pixels.Value > 40000000L)
            {
                Note(PlanNoticeKind.ImageTooManyPixels, title, Clean(image.FileName) ?? "");
                image = null;
            }

            // Runs after the drops above, so a viewpoint whose only content was an oversized image
            // gets both an image notice and an empty-viewpoint notice.
            if (viewpoint.Camera == null && image == null && components == null && planes.Count == 0 && viewpoint.DrawingView == null)
            {
                Note(PlanNoticeKind.EmptyViewpoint, title, guid.ToString("D"));
                return null;
            }

            return new PlannedViewpoint
            {
                Id = _newId(),
                Guid = guid,
                SortOrder = sortOrder,
                Camera = viewpoint.Camera,
                Components = components,
                ClippingPlanes = planes,
                Image = image,
                DrawingView = viewpoint.DrawingView,
                ImageName = image == null ? "" : title + " · " + Clean(image.FileName),
            };
        }

        /// <summary>
        /// TGA images face a lower byte cap than other kinds; both caps apply to the declared size.
        /// </summary>
        private static bool IsTooLarge(BcfArchiveImage image) =>
            image.DeclaredBytes > 67108864L ||
            (image.Kind == BcfImageKind.Tga && image.DeclaredBytes > 20971520L);

        /// <summary>Records, without deciding anything.</summary>
        public void Compare(BcfArchiveTopic theirs, ImportKnownTopic ours)
        {
            // When the file carries neither modification field, the creation date and author stand
            // in for them on every difference row.
            var modifiedDate = Clean(theirs.ModifiedDate);
            var modifiedAuthor = Clean(theirs.ModifiedAuthor);
            if (modifiedDate == null && modifiedAuthor == null)
            {
                modifiedDate = Clean(theirs.CreationDate);
                modifiedAuthor = Clean(theirs.CreationAuthor);
            }

            if (Clean(theirs.TopicStatus) != null)
            {
                var key = _mapping.StatusKeyFor(theirs.TopicStatus);
                // Statuses are compared by catalogue category, so two different keys in the same
                // category record no difference; an unmapped file status records nothing.
                if (key != null && !string.Equals(_catalogue.CategoryOf(key), _catalogue.CategoryOf(ours.StatusKey), StringComparison.Ordinal))
                    Diff(DifferenceField.Status, _catalogue.StatusLabelOf(ours.StatusKey), _catalogue.StatusLabelOf(key), key);
            }

            if (Clean(theirs.Priority) != null)
            {
                var key = _mapping.PriorityKeyFor(theirs.Priority);
                // Priorities are compared by exact key, unlike statuses.
                if (key != null && !string.Equals(key, ours.PriorityKey, StringComparison.Ordinal))
                    Diff(DifferenceField.Priority, _catalogue.PriorityLabelOf(ours.PriorityKey), _catalogue.PriorityLabelOf(key), key);
            }

            var assignee = Clean(theirs.AssignedTo);
            if (assignee != null)
            {
                var member = AssigneeMatching.Match(assignee, _directory);
                if (member == null)
                {
                    // One human never wears two names, so a file name that does not
                    // resolve is the same name as the one we hold only when both
                    // resolve to the same member — and neither does. We do not fold
                    // the difference away: the row shows it, marked as one that will
                    // not be written, which is what "found but ambiguous" means.
                    Diff(DifferenceField.Assignee, OurAssignee(ours), assignee, patch: null);
                }
                else if (ours.AssignedTo is not Guid holder || holder != member.UserId)
                {
                    // A resolved member who differs from the stored assignee, or a stored topic
                    // with no assignee, records a difference whose patch is the member's user id.
                    Diff(DifferenceField.Assignee, OurAssignee(ours), Clean(member.DisplayName) ?? assignee, member.UserId.ToString("D"));
                }
            }

            var due = ImportDates.Day(Clean(theirs.DueDate));
            // Only the day is compared; a file date that cannot be read records nothing.
            if (due != null && (ours.DueDate == null || ours.DueDate.Value.Date != due.Value.Date))
                Diff(DifferenceField.DueDate, ours.DueDate == null ? "" : ours.DueDate.Value.ToString(DayFormat, CultureInfo.InvariantCulture), due.Value.ToString(DayFormat, CultureInfo.InvariantCulture), due.Value.ToString(DayFormat, CultureInfo.InvariantCulture));

            // Title and description do not travel with a row once it is out to the
            // directory; they are recorded and left alone.
            var title = Clean(theirs.Title);
            if (title != null && !string.Equals(title, Clean(ours.Title), StringComparison.Ordinal))
                Diff(DifferenceField.Title, Clean(ours.Title) ?? "", title, patch: null);

            var description = Clean(theirs.Description);
            if (description != null && !string.Equals(description, Clean(ours.Description), StringComparison.Ordinal))
                Diff(DifferenceField.Description, Clean(ours.Description) ?? "", description, patch: null);

            // Captures the modification date and author worked out above, so every row for this
            // topic carries the same pair.
            void Diff(DifferenceField field, string oursShown, string theirsShown, string? patch) =>
                Differences.Add(new HeaderDifference
                {
                    TopicId = ours.Id,
                    Ref = ours.Ref,
                    TopicTitle = ours.Title,
                    Field = field,
                    Ours = oursShown,
                    Theirs = theirsShown,
                    PatchValue = patch,
                    UpdatedAtToken = ours.UpdatedAtToken,
                    ModifiedDate = modifiedDate,
                    ModifiedAuthor = modifiedAuthor,
                });
        }

        /// <summary>
        /// Display name for the stored assignee: the stored name, else the first directory member
        /// with that user id and a non-blank name, else empty.
        /// </summary>
        private string OurAssignee(ImportKnownTopic ours)
        {
            if (ours.AssignedTo == null) return "";
            if (Clean(ours.AssignedToName) is string name) return name;
            if (_directory != null)
                foreach (var m in _directory)
                    if (m != null && m.UserId == ours.AssignedTo.Value && Clean(m.DisplayName) is string n)
                        return n;
            return "";
        }

        private void Note(PlanNoticeKind kind, string title, string detail) =>
            Notices.Add(new PlanNotice { Kind = kind, TopicTitle = title, Detail = detail });
    }

    /// <summary>
    /// Text from the file without NUL characters and surrounding blanks; null when nothing is left.
    /// </summary>
    private static string? Clean(string? text)
    {
        // Example: "  a\0b  " becomes "ab"; "\0 \0" leaves nothing and gives null, which callers
        // treat as absent.
        if (text == null) return null;
        var cleaned = text.IndexOf('\0') >= 0 ? text.Replace("\0", string.Empty) : text;
        var trimmed = cleaned.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
