using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Cloud;

/// <summary>
/// Maps the SQM cloud's PostgREST JSON rows to the view models the SQM module panes bind to.
/// </summary>
internal static class BcfRowCodec
{
    // Embedded-child columns on a `sqm_bcf_topic` row: a topic page returns each topic with its
    // viewpoints, comments and attachments nested under these keys rather than as flat rows.
    internal const string EmbeddedViewpoints = "sqm_bcf_viewpoint";
    internal const string EmbeddedComments = "sqm_bcf_comment";
    internal const string EmbeddedAttachments = "sqm_bcf_attachment";

    public static SqmMember ReadMember(JObject row)
    {
        var userId = GuidOf(row, "user_id");
        var displayName = TextOf(row, "display_name")
                          ?? (userId == Guid.Empty ? string.Empty : userId.ToString("N")[..8]);
        return new SqmMember
        {
            UserId = userId,
            OrgId = GuidOf(row, "org_id"),
            Role = TextOf(row, "role") ?? string.Empty,
            DisplayName = displayName,
            Initials = InitialsOf(displayName),
            AvatarUrl = TextOf(row, "avatar_url"),
            JobTitle = null
        };
    }

    // The per-org roster summary carries no description or member/project counts, so these
    // come back as empty defaults.
    public static SqmOrgSummary ReadOrganisation(JObject row)
    {
        var name = TextOf(row, "name") ?? string.Empty;
        return new SqmOrgSummary
        {
            OrgId = GuidOf(row, "org_id"),
            Name = name,
            KindKey = string.Empty,
            MemberCount = 0,
            ProjectCount = 0,
            Initials = InitialsOf(name)
        };
    }

    public static SqmProject ReadProject(JObject row)
    {
        return new SqmProject
        {
            Id = GuidOf(row, "id"),
            OrgId = GuidOf(row, "org_id"),
            CompanyId = GuidOf(row, "company_id"),
            // The row carries no parent/model/team data, so these stay at their defaults.
            ParentId = null,
            Name = TextOf(row, "name") ?? string.Empty,
            RefCode = TextOf(row, "ref_code") ?? string.Empty,
            StatusKey = TextOf(row, "status_key") ?? string.Empty,
            Progress = IntOf(row, "progress"),
            Phase = TextOf(row, "phase") ?? string.Empty,
            Discipline = TextOf(row, "discipline") ?? string.Empty,
            DueDate = DateOnlyOf(row, "due_date"),
            Archived = BoolOf(row, "archived"),
            UpdatedAt = TimestampOf(row, "updated_at") ?? DateTimeOffset.MinValue,
            CompanyName = string.Empty,
            ModelCount = 0,
            TeamIds = Array.Empty<Guid>()
        };
    }

    public static SqmSubproject ReadSubproject(JObject row)
        => new()
        {
            Id = GuidOf(row, "id"),
            OrgId = GuidOf(row, "org_id"),
            ProjectId = GuidOf(row, "project_id"),
            Name = TextOf(row, "name") ?? string.Empty,
            StatusKey = TextOf(row, "status_key") ?? string.Empty,
            Progress = IntOf(row, "progress"),
            DueDate = DateOnlyOf(row, "due_date"),
            SortOrder = IntOf(row, "sort_order")
        };

    // `participantIds` lets the (bulk) caller pass the participants it already attached
    // from a resolved embed; the single-session path resolves them from the row when null.
    public static BcfSession ReadSession(JObject row, IReadOnlyList<Guid>? participantIds = null)
        => new()
        {
            Id = GuidOf(row, "id"),
            OrgId = GuidOf(row, "org_id"),
            ProjectId = GuidOf(row, "project_id"),
            SubprojectId = NullableGuidOf(row, "subproject_id"),
            Name = TextOf(row, "name") ?? string.Empty,
            Status = SessionStatusFromStored(TextOf(row, "status")),
            ReviewDate = DateOnlyOf(row, "review_due"),
            ParticipantIds = participantIds?.ToArray() ?? ReadParticipantIds(row),
            TopicsTotal = null,
            TopicsOpen = null,
            LastActivityAt = null
        };

    // The stored session status is active|archived; anything but "archived" reads as active.
    private static BcfSessionStatus SessionStatusFromStored(string? stored)
        => string.Equals(stored, "archived", StringComparison.Ordinal)
            ? BcfSessionStatus.Archived
            : BcfSessionStatus.Active;

    // The participants arrive as an embedded `sqm_bcf_participant` array; a missing
    // (or non-array) embed yields an empty participant list.
    private static Guid[] ReadParticipantIds(JObject row)
    {
        // The cast yields null both when the key is missing and when it holds a non-array value.
        var embedded = row["sqm_bcf_participant"] as JArray;
        if (embedded is null) return Array.Empty<Guid>();

        var ids = new List<Guid>();
        foreach (var item in embedded.OfType<JObject>())
        {
            var userId = GuidOf(item, "user_id");
            // Entries without a parseable user id are dropped rather than kept as empty ids;
            // duplicates are kept.
            if (userId != Guid.Empty) ids.Add(userId);
        }
        return ids.ToArray();
    }

    public static BcfTopic ReadTopic(JObject row)
    {
        TopicCardImage? cardImage = CardImageOf(row);
        // The card image is worked out from this row alone before the model is built, so a bulk
        // page calls this once per topic row.
        return ReadTopic(row, cardImage?.SnapshotKey, cardImage?.SourceKey);
    }

    // Partition this topic's OWN embedded viewpoints and keep only the card image. The decision
    // is made over this topic's set, never over viewpoints concatenated across topics.
    private static TopicCardImage? CardImageOf(JObject row)
    {
        // Without a viewpoints array or without a comments array the topic gets no card image, so
        // both thumbnail keys stay null.
        if (row[EmbeddedViewpoints] is not JArray viewpoints) return null;

        if (row[EmbeddedComments] is not JArray comments) return null;

        // The comments are reduced to their viewpoint link only, as that is all the partition is
        // given from them here.
        return PlatePartition.CardImage(
            viewpoints.OfType<JObject>().Select(ReadViewpoint).ToList(),
            comments.OfType<JObject>().Select(c => new BcfComment
            {
                ViewpointId = NullableGuidOf(c, "viewpoint_id")
            }).ToList(),
            null);
    }

    private static BcfTopic ReadTopic(JObject row, string? thumbnailKey, string? thumbnailSourceKey)
    {
        return new BcfTopic
        {
            Id = GuidOf(row, "id"),
            OrgId = GuidOf(row, "org_id"),
            ProjectId = Guid.Empty, // tolerant of a missing/empty project context
            Guid = GuidOf(row, "guid"),
            Title = TextOf(row, "title") ?? string.Empty,
            Description = TextOf(row, "description"),
            TopicType = TextOf(row, "topic_type"),
            // BCFv3 TopicStatus/TopicLabel are repeatable and unbounded; until the list-row
            // projection grows a lookup, present them as their BCFv3 defaults.
            TopicStatus = BcfTopicStatus.Open,
            Priority = BcfPriority.Normal,
            AssignedTo = NullableGuidOf(row, "assigned_to"),
            DueDate = DateOnlyOf(row, "due_date"),
            CreatedBy = GuidOf(row, "created_by"),
            CreatedAt = TimestampOf(row, "created_at") ?? DateTimeOffset.MinValue,
            UpdatedAt = TimestampOf(row, "updated_at") ?? DateTimeOffset.MinValue,
            UpdatedAtToken = RawTimestampTokenOf(row, "updated_at"),
            UpdatedBy = NullableGuidOf(row, "updated_by"),
            Origin = BcfEnums.OriginFromStored(TextOf(row, "origin")),
            ExternalAuthor = TextOf(row, "external_author"),
            BcfId = GuidOf(row, "bcf_id"),
            Ref = RefOf(row),
            LotCode = null,
            LevelName = null,
            ModelName = null,
            RevitVersion = TextOf(row, "revit_version"),
            ThumbnailKey = thumbnailKey,
            ThumbnailSourceKey = thumbnailSourceKey,
            UnreadCount = 0
        };
    }

    // `ref_no` is the topic's project-scoped identity number, rendered as `BCF-###` — the
    // literal prefix over at least three digits, widening past 999. Non-numeric, zero or
    // negative values yield null — never an invented value or a fallback to `bcf_id`.
    internal static string? RefOf(JObject row)
    {
        var token = row["ref_no"];
        if (token is null || token.Type == JTokenType.Null) return null;

        // Only a JSON integer counts; a quoted "12" or a float such as 12.0 yields null.
        // Value<int?> on an integer too large for int throws rather than returning null.
        int? number = token.Type == JTokenType.Integer ? token.Value<int?>() : null;
        // This pattern rejects null as well as zero and negatives, so number is non-null below.
        if (number is not > 0) return null;

        // The "000" format pads to three digits without truncating: 7 gives "BCF-007", 1234 gives
        // "BCF-1234".
        return "BCF-" + number.Value.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
    }

    // The topic's `updated_at` as its raw JSON text. `TimestampOf` parses the same value into a
    // `DateTimeOffset` and loses the wire's exact fraction; `UpdatedAtToken` keeps the characters.
    private static string? RawTimestampTokenOf(JObject row, string field)
    {
        var token = row[field];
        if (token is null || token.Type == JTokenType.Null) return null;

        // A string token is returned as its own text, never re-normalised through `DateTimeOffset`.
        if (token.Type == JTokenType.String)
        {
            var wire = token.Value<string>();
            if (!string.IsNullOrWhiteSpace(wire)) return wire;
            return null;
        }

        if (token is JValue v)
        {
            // Date parsing can still promote a date-looking JSON string to a `DateTime`;
            // render it as culture-invariant UTC text with microsecond precision.
            if (v.Value is DateTime dt)
            {
                // A DateTime with no kind is taken as already UTC rather than local time; any
                // other kind is converted to UTC. Example: an unspecified 10:00 renders as
                // "…T10:00:00.000000+00:00".
                var utc = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
                return utc.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture) + "+00:00";
            }
            if (v.Value is DateTimeOffset dto)
            {
                return dto.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture) + "+00:00";
            }
        }

        return null;
    }

    public static BcfViewpoint ReadViewpoint(JObject row)
        => new()
        {
            Id = GuidOf(row, "id"),
            TopicId = GuidOf(row, "topic_id"),
            Guid = GuidOf(row, "guid"),
            Label = null,
            Camera = ReadCamera(row),
            Components = ReadComponents(row),
            SortOrder = IntOf(row, "sort_order"),
            SnapshotKey = TextOf(row, "snapshot_key"),
            ThumbKey = TextOf(row, "thumb_key"),
            ExtrasJson = ExtrasJsonOf(row),
            CreatedBy = GuidOf(row, "created_by"),
            CreatedAt = TimestampOf(row, "created_at") ?? DateTimeOffset.MinValue
        };

    // The canonical viewpoint envelope carries the camera as `perspective_camera` /
    // `orthogonal_camera`; the web client instead round-trips a flat Three.js-style
    // camera (`type`/`position`/`direction`/`up`/`fieldOfView`). Accept both so a web-made
    // viewpoint still opens in Revit. Null without a decodable camera.
    private static BcfCamera? ReadCamera(JObject row)
    {
        if (row["camera"] is not JObject camera) return null;

        // The perspective block is checked first, so a camera carrying both blocks reads as
        // perspective.
        if (camera["perspective_camera"] is JObject perspective)
            return ReadCameraBlock(perspective, "perspective");

        if (camera["orthogonal_camera"] is JObject orthogonal)
            return ReadCameraBlock(orthogonal, "orthogonal");

        // Only when neither canonical block is present does the flat web shape get tried.
        return ReadWebCamera(camera);
    }

    private static BcfCamera? ReadWebCamera(JObject camera)
    {
        var rawType = StringOf(camera["type"]);
        var perspective = string.Equals(rawType, "perspective", StringComparison.Ordinal);
        var orthogonal = string.Equals(rawType, "orthogonal", StringComparison.Ordinal);
        // The type match is ordinal and runs on trimmed text, so "Perspective" is rejected while "
        // perspective " is accepted.
        if (!perspective && !orthogonal) return null;

        var position = ReadVec3Array(camera, "position");
        var direction = ReadVec3Array(camera, "direction");
        var up = ReadVec3Array(camera, "up");
        if (position is null || direction is null || up is null) return null;

        return new BcfCamera
        {
            Type = perspective ? "perspective" : "orthogonal",
            Position = position,
            Direction = direction,
            Up = up,
            FieldOfView = perspective ? PositiveOf(camera, "fieldOfView") : null,
            ViewToWorldScale = orthogonal ? PositiveOf(camera, "viewToWorldScale") : null
        };
    }

    // A Three.js direction/up triple is exactly three finite numbers; anything else is an
    // undecodable camera, not a partial one.
    private static double[]? ReadVec3Array(JObject block, string field)
    {
        // Exactly three entries: a two- or four-element array makes the whole camera undecodable,
        // not padded or truncated.
        if (block[field] is not JArray array || array.Count != 3) return null;

        var triple = new double[3];
        for (var i = 0; i < 3; i++)
        {
            var token = array[i];
            // A numeric string such as "1.5" is rejected, unlike the PostgREST quoted-bigint
            // fallback used for sizes.
            if (token.Type != JTokenType.Float && token.Type != JTokenType.Integer) return null;
            var value = token.Value<double>();
            // NaN or infinity in any component rejects the whole vector.
            if (double.IsNaN(value) || double.IsInfinity(value)) return null;
            triple[i] = value;
        }
        return triple;
    }

    // The optional lens values are positive-when-finite or absent; anything else is absent,
    // not corrupt - the position/direction/up core is what decides decodability.
    private static double? PositiveOf(JObject block, string field)
    {
        var raw = DoubleOf(block, field);
        // Zero counts as absent along with negatives, NaN and infinity.
        return raw is { } value && !double.IsNaN(value) && !double.IsInfinity(value) && value > 0
            ? value
            : null;
    }

    // A string token's trimmed text; null for any other token or for blank text.
    private static string? StringOf(JToken? token)
    {
        if (token is null || token.Type != JTokenType.String) return null;
        var text = (string?)token;
        if (text is null) return null;
        text = text.Trim();
        return text.Length != 0 ? text : null;
    }

    // The viewpoint's `extras` object rides back unchanged; its compact text is kept as the
    // round-trip identity. Null when no extras object arrived.
    private static string? ExtrasJsonOf(JObject row)
    {
        if (row["extras"] is not JObject extras) return null;
        // Formatting.None gives compact text, so whitespace in the incoming object does not change
        // the stored string.
        return extras.ToString(Newtonsoft.Json.Formatting.None);
    }

    private static BcfCamera? ReadCameraBlock(JObject block, string type)
    {
        // All three vectors must decode or the camera is null; a partial camera is never returned.
        var position = ReadVec3(block, "camera_view_point");
        var direction = ReadVec3(block, "camera_direction");
        var up = ReadVec3(block, "camera_up_vector");
        if (position is null || direction is null || up is null) return null;

        return new BcfCamera
        {
            Type = type,
            Position = position,
            Direction = direction,
            Up = up,
            // A non-finite or non-positive optional lens value is absent, not corrupt — the
            // three vectors above are what decide decodability.
            FieldOfView = type == "perspective" ? PositiveOf(block, "field_of_view") : null,
            ViewToWorldScale = type == "orthogonal" ? PositiveOf(block, "view_to_world_scale") : null
        };
    }

    private static double[]? ReadVec3(JObject block, string field)
    {
        if (block[field] is not JObject vec) return null;
        // Unlike ReadVec3Array, these components are not checked for NaN or infinity.
        var x = DoubleOf(vec, "x");
        var y = DoubleOf(vec, "y");
        var z = DoubleOf(vec, "z");
        return x is null || y is null || z is null ? null : new[] { x.Value, y.Value, z.Value };
    }

    private static double? DoubleOf(JObject row, string field)
    {
        var token = row[field];
        // A numeric string is not accepted; it reads as absent.
        if (token is null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return null;
        return token.Value<double?>();
    }

    // Selection/visibility/coloring normalise to the `bcfv3` export shape. `Visible` and
    // `Hidden` both arrive and round-trip verbatim.
    private static BcfComponents? ReadComponents(JObject row)
    {
        if (row["components"] is not JObject components) return null;

        return new BcfComponents
        {
            Selected = ReadSelection(components),
            Visible = ReadGuidList(components, "visible"),
            Hidden = ReadGuidList(components, "hidden"),
            Colored = ReadColoring(components)
        };
    }

    // `ifc_guid` is the mapping-independent component reference, decoded alongside the Revit
    // identity so it can be stored even when the component does not resolve to a model element.
    private static BcfComponent[]? ReadSelection(JObject components)
    {
        if (components["selection"] is not JArray array) return null;

        return array.OfType<JObject>().Select(item => new BcfComponent
        {
            IfcGuid = TextOf(item, "ifc_guid"),
            RevitUniqueId = TextOf(item, "authoring_tool_id"),
            Name = null,
            OriginatingSystem = TextOf(item, "originating_system")
        }).ToArray();
    }

    private static string[]? ReadGuidList(JObject components, string field)
    {
        if (components[field] is not JArray array) return null;

        var values = new List<string>();
        foreach (var token in array)
        {
            // Non-string entries and blank strings are skipped, so the array may be shorter than
            // the incoming one but is never null once the field is an array.
            var value = StringOf(token);
            if (value is not null) values.Add(value);
        }
        return values.ToArray();
    }

    private static BcfColoredComponent[]? ReadColoring(JObject components)
    {
        if (components["coloring"] is not JArray array) return null;

        var entries = new List<BcfColoredComponent>();
        foreach (var group in array.OfType<JObject>())
        {
            var color = StringOf(group["color"]);
            // A group with no colour or no ifcGuids array is skipped whole; each guid becomes its
            // own entry carrying the group's colour.
            if (color is null) continue;
            if (group["ifcGuids"] is not JArray guids) continue;

            foreach (var token in guids)
            {
                var guid = StringOf(token);
                if (guid is not null) entries.Add(new BcfColoredComponent { IfcGuid = guid, Color = color });
            }
        }
        return entries.ToArray();
    }

    public static BcfComment ReadComment(JObject row)
        => new()
        {
            Id = GuidOf(row, "id"),
            TopicId = GuidOf(row, "topic_id"),
            Guid = GuidOf(row, "guid"),
            ViewpointId = NullableGuidOf(row, "viewpoint_id"),
            AuthorId = GuidOf(row, "author_id"),
            ExternalAuthor = TextOf(row, "external_author"),
            Body = TextOf(row, "body") ?? string.Empty,
            CreatedAt = TimestampOf(row, "created_at") ?? DateTimeOffset.MinValue,
            Origin = BcfEnums.OriginFromStored(TextOf(row, "origin"))
        };

    // An attachment row without an id or a `storage_key` is unusable for a fetch and yields
    // null rather than a half-empty model.
    public static BcfAttachment? ReadAttachment(JObject row)
    {
        var id = GuidOf(row, "id");
        var storageKey = TextOf(row, "storage_key");
        // An empty or all-whitespace storage key reads as null through TextOf and also drops the
        // row.
        if (id == Guid.Empty || storageKey is null) return null;

        return new BcfAttachment
        {
            Id = id,
            TopicId = GuidOf(row, "topic_id"),
            CommentId = NullableGuidOf(row, "comment_id"),
            StorageKey = storageKey,
            FileName = TextOf(row, "file_name") ?? string.Empty,
            Mime = TextOf(row, "mime") ?? string.Empty,
            SizeBytes = LongOf(row, "size_bytes"),
            CreatedBy = GuidOf(row, "created_by"),
            CreatedAt = TimestampOf(row, "created_at") ?? DateTimeOffset.MinValue
        };
    }

    private static long LongOf(JObject row, string field)
    {
        var token = row[field];
        if (token is null || token.Type == JTokenType.Null) return 0;

        // PostgreSQL bigint rides the wire as a JSON number; a string fallback accepts PostgREST
        // rows that quote large integers, but other token shapes stay the model's 0 default.
        if (token.Type == JTokenType.Integer) return token.Value<long>();
        // Any non-integer token is parsed from its text; a float such as 12.5 or an out-of-range
        // value fails and yields 0.
        return long.TryParse(token.ToString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    // `/analytics` is an aggregate projection, not a list, so it decodes into the flat
    // projection record rather than a topic model. Scalar measures read tolerantly as zero
    // when absent. Absent or malformed count buckets read as empty arrays (never null) so the
    // pane iterates unconditionally. The two coverage-split fields (`openAgeBuckets`,
    // `openPriorityMix`) are null when the producer does not emit them. The `noReply*` counts
    // stay null when the row carries null for them rather than collapsing into a zero reading.
    public static AnalyticsRow ReadAnalytics(JObject row)
        => new()
        {
            OpenTopics = IntOf(row, "openTopics"),
            TotalTopics = IntOf(row, "totalTopics"),
            OpenDeltaWeek = IntOf(row, "openDeltaWeek"),
            MedianAgeDays = DoubleOf(row, "medianAgeDays") ?? 0,
            MedianAgeDeltaDays = DoubleOf(row, "medianAgeDeltaDays") ?? 0,
            StaleOver7 = IntOf(row, "staleOver7"),
            StaleOver30 = IntOf(row, "staleOver30"),
            AgeBuckets = ReadAnalyticsBuckets(row, "ageBuckets"),
            StatusMix = ReadAnalyticsCounts(row, "statusMix"),
            PriorityMix = ReadAnalyticsCounts(row, "priorityMix"),
            SessionProgress = ReadAnalyticsSessions(row),
            OpenAgeBuckets = IsAbsent(row, "openAgeBuckets") ? null : ReadAnalyticsBuckets(row, "openAgeBuckets"),
            OpenPriorityMix = IsAbsent(row, "openPriorityMix") ? null : ReadAnalyticsCounts(row, "openPriorityMix"),
            NoReplyOver7 = NullableIntOf(row, "noReplyOver7"),
            NoReplyOver30 = NullableIntOf(row, "noReplyOver30")
        };

    private static AnalyticsCount[] ReadAnalyticsCounts(JObject row, string field)
    {
        // A non-array value reads as empty, and non-object entries in the array are skipped.
        if (row[field] is not JArray array) return Array.Empty<AnalyticsCount>();
        return array.OfType<JObject>().Select(o => new AnalyticsCount
        {
            Key = TextOf(o, "key") ?? string.Empty,
            Count = IntOf(o, "count")
        }).ToArray();
    }

    private static AnalyticsBucket[] ReadAnalyticsBuckets(JObject row, string field)
    {
        if (row[field] is not JArray array) return Array.Empty<AnalyticsBucket>();
        return array.OfType<JObject>().Select(o => new AnalyticsBucket
        {
            Label = TextOf(o, "label") ?? string.Empty,
            Count = IntOf(o, "count")
        }).ToArray();
    }

    private static AnalyticsSessionRow[] ReadAnalyticsSessions(JObject row)
    {
        if (row["sessionProgress"] is not JArray array) return Array.Empty<AnalyticsSessionRow>();
        return array.OfType<JObject>().Select(o => new AnalyticsSessionRow
        {
            BcfId = GuidOf(o, "bcfId"),
            Name = TextOf(o, "name") ?? string.Empty,
            Total = IntOf(o, "total"),
            Open = IntOf(o, "open")
        }).ToArray();
    }

    // An absent or JSON-null field reads as absent; a present value reads through.
    private static bool IsAbsent(JObject row, string field)
    {
        var token = row[field];
        return token is null || token.Type == JTokenType.Null;
    }

    // A present JSON `null` (or a missing field) reads null; a present integer reads through.
    private static int? NullableIntOf(JObject row, string field)
    {
        var token = row[field];
        if (token is null || token.Type == JTokenType.Null) return null;
        // A non-integer value is not guarded here and goes through Json.NET's own conversion.
        return token.Value<int?>();
    }

    private static Guid? NullableGuidOf(JObject row, string field)
    {
        var text = TextOf(row, field);
        // Unparseable text reads as null, the same as a missing field.
        return text is not null && Guid.TryParse(text, out var guid) ? guid : null;
    }

    // Whitespace-split the name: one word gives its first two letters, more words give the
    // leading letters of the first and last word.
    internal static string InitialsOf(string name)
    {
        if (name is null) return string.Empty;
        // Only spaces split words; a tab or other whitespace stays inside a word.
        var parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        // Example: "ada" gives "AD", "a" gives "A", "Ada Mary Lovelace" gives "AL".
        return parts.Length == 1
            ? (parts[0].Length == 0 ? string.Empty : (parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant()))
            : char.ToUpperInvariant(parts[0][0]) + "" + char.ToUpperInvariant(parts[^1][0]);
    }

    internal static Guid GuidOf(JObject row, string field)
    {
        var text = TextOf(row, field);
        // Missing or unparseable text reads as Guid.Empty; callers test for that value as "no id".
        return text is not null && Guid.TryParse(text, out var guid) ? guid : Guid.Empty;
    }

    private static int IntOf(JObject row, string field)
    {
        var token = row[field];
        // Missing and JSON-null both read as 0, so a stored zero is indistinguishable from no
        // value.
        return token is null || token.Type == JTokenType.Null ? 0 : token.Value<int?>() ?? 0;
    }

    private static bool BoolOf(JObject row, string field)
    {
        var token = row[field];
        // Only a present true reads as true; missing or null reads false.
        return token is not null && token.Type != JTokenType.Null && (token.Value<bool?>() ?? false);
    }

    private static DateTime? DateOnlyOf(JObject row, string field)
    {
        var token = row[field];
        // Returns a plain DateTime, not a date-only type; a time part on the wire is kept.
        return token is null || token.Type == JTokenType.Null ? (DateTime?)null : token.Value<DateTime?>();
    }

    // PostgREST serialises timestamptz as an ISO-8601 string (`2026-05-29T16:02:00+00:00`),
    // which may arrive already promoted to a date value or still as text; both are read
    // culture-invariantly, keeping the offset.
    internal static DateTimeOffset? TimestampOf(JObject row, string field)
    {
        var token = row[field];
        if (token is null || token.Type == JTokenType.Null) return null;

        if (token is JValue value)
        {
            if (value.Value is DateTimeOffset offset) return offset;
            if (value.Value is DateTime date)
            {
                // An unspecified kind is pinned to UTC so the DateTimeOffset constructor does not
                // apply the machine's local offset; a Local or Utc kind keeps its own offset.
                var pinned = date.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                    : date;
                return new DateTimeOffset(pinned);
            }
        }

        // Reached for a string token, or for a non-string one whose text still parses.
        // RoundtripKind keeps an explicit offset as written.
        var text = token.Value<string>();
        return !string.IsNullOrWhiteSpace(text)
               && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    private static string? TextOf(JObject row, string field)
    {
        var token = row[field];
        // Surrounding whitespace is trimmed, and empty or all-whitespace text reads as null, so
        // callers' "?? string.Empty" also covers blank values.
        return token is null || token.Type == JTokenType.Null ? null : ((string?)token)?.Trim() is { Length: > 0 } text ? text : null;
    }
}
