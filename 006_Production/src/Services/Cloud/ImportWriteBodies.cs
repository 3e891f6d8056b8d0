using Newtonsoft.Json.Linq;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Cloud;

internal static class ImportWriteBodies
{
    /// <summary>The database CHECK whitelist: an unknown origin is a CheckViolation reached after the request.</summary>
    public const string OriginImport = "import";

    public static JObject TopicRow(PlannedTopic topic, Guid orgId, Guid bcfId, Guid createdBy)
    {
        ArgumentNullException.ThrowIfNull(topic);
        // A null or whitespace-only status key throws before any row is built.
        if (topic.StatusKey is null || topic.StatusKey.Trim().Length == 0)
            // A diagnostic, not a 23514: someone without an OPEN status must not get into the import at all.
            throw new InvalidOperationException("A topic row needs a status key; the screen must forbid an import without an open status.");

        // created_at only when the file has one: otherwise the column default is the only honest stamp.
        var row = new JObject
        {
            ["id"] = topic.Id.ToString("D"),
            ["guid"] = topic.Guid.ToString("D"),
            ["org_id"] = orgId.ToString("D"),
            ["bcf_id"] = bcfId.ToString("D"),
            ["title"] = topic.Title ?? "",
            ["description"] = Text(topic.Description),
            ["topic_type"] = Text(topic.TopicType),
            ["status_key"] = topic.StatusKey,
            ["priority_key"] = Text(topic.PriorityKey),
            ["assigned_to"] = Id(topic.AssignedTo),
            ["due_date"] = topic.DueDate is { } due ? due.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : (JToken)JValue.CreateNull(),
            ["origin"] = OriginImport,
            ["external_author"] = Text(topic.ExternalAuthor),
            ["created_by"] = createdBy.ToString("D"),
        };
        // Without a time in the file, the key is absent rather than null, so the column default
        // applies.
        if (topic.CreatedAt is { } at) row["created_at"] = InstantLiteral(at);
        return row;
    }

    public static JObject ViewpointRow(PlannedViewpoint viewpoint, Guid topicId, Guid orgId, Guid createdBy, string? snapshotKey, string? thumbKey)
    {
        // A viewpoint without a camera stores a JSON null.
        var camera = viewpoint.Camera is null ? null : ViewpointWriteBodies.CameraJson(viewpoint.Camera);
        // A thumbnail without the main picture is dropped: the row keeps either both keys or none.
        if (snapshotKey is null || snapshotKey.Trim().Length == 0) thumbKey = null;
        return new JObject
        {
            ["id"] = viewpoint.Id.ToString("D"),
            ["guid"] = viewpoint.Guid.ToString("D"),
            ["org_id"] = orgId.ToString("D"),
            ["topic_id"] = topicId.ToString("D"),
            ["created_by"] = createdBy.ToString("D"),
            ["sort_order"] = viewpoint.SortOrder,
            ["snapshot_key"] = Text(snapshotKey),
            ["thumb_key"] = Text(thumbKey),
            ["camera"] = camera is not null ? camera : JValue.CreateNull(),
            ["components"] = ComponentsJson(viewpoint.Components),
            // extras.revit.imported marks a viewpoint that came in through an import.
            ["extras"] = ExtrasJson(viewpoint.ClippingPlanes, viewpoint.DrawingView),
        };
    }

    public static JObject CommentRow(PlannedComment comment, Guid topicId, Guid orgId, Guid authorId, Guid? viewpointId)
    {
        var row = new JObject
        {
            ["id"] = comment.Id.ToString("D"),
            ["guid"] = comment.Guid.ToString("D"),
            ["org_id"] = orgId.ToString("D"),
            ["topic_id"] = topicId.ToString("D"),
            ["author_id"] = authorId.ToString("D"),
            ["external_author"] = Text(comment.ExternalAuthor),
            ["body"] = comment.Body ?? "",
            ["origin"] = OriginImport,
            ["viewpoint_id"] = Id(viewpointId),
        };
        if (comment.CreatedAt is { } at) row["created_at"] = InstantLiteral(at);
        return row;
    }

    /// <summary>Null when empty: an empty object next to a camera would read as an absent viewpoint component set.</summary>
    public static JToken ComponentsJson(BcfArchiveComponents? components)
    {
        // Null or empty components are stored as a JSON null. Below, only the non-empty lists
        // become keys.
        if (components is null || components.IsEmpty) return JValue.CreateNull();

        var root = new JObject();
        if (components.Selection.Count > 0)
        {
            var selection = new JArray();
            foreach (var item in components.Selection)
                selection.Add(new JObject
                {
                    ["ifc_guid"] = Text(item.IfcGuid),
                    ["originating_system"] = Text(item.OriginatingSystem),
                    ["authoring_tool_id"] = Text(item.AuthoringToolId),
                });
            root["selection"] = selection;
        }
        if (components.Visible.Count > 0) root["visible"] = new JArray(components.Visible);
        if (components.Hidden.Count > 0) root["hidden"] = new JArray(components.Hidden);
        if (components.Coloring.Count > 0)
        {
            var coloring = new JArray();
            foreach (var group in components.Coloring)
                coloring.Add(new JObject
                {
                    ["color"] = group.Color,
                    ["ifcGuids"] = new JArray(group.IfcGuids),
                });
            root["coloring"] = coloring;
        }
        return root;
    }

    public static JObject ExtrasJson(IReadOnlyList<ClippingPlane>? planes, DrawingView? drawingView = null)
    {
        // The revit block always carries version 2 and imported=true, even when there are no
        // planes and no drawing view.
        var revit = new JObject
        {
            ["version"] = 2,
            ["imported"] = true,
        };
        var root = new JObject { ["revit"] = revit };

        var drawing = DrawingViewJson(drawingView);
        if (drawing is not null) revit["drawing_view"] = drawing;

        // Clipping planes are written all or nothing: none, more than 32, or any null or
        // non-finite plane leaves clipping_planes out entirely.
        if (planes is null || planes.Count == 0 || planes.Count > 32) return root;
        var clipping = new JArray();
        foreach (var plane in planes)
        {
            // This returns before clipping_planes is set, so the planes already gathered are
            // dropped as well.
            if (plane is null || !Finite3(plane.Location) || !Finite3(plane.Direction)) return root;
            clipping.Add(new JObject
            {
                ["location"] = new JArray(plane.Location[0], plane.Location[1], plane.Location[2]),
                ["direction"] = new JArray(plane.Direction[0], plane.Direction[1], plane.Direction[2]),
            });
        }
        revit["clipping_planes"] = clipping;
        return root;
    }

    /// <summary>Only what was filled in travels; the two corners go together or not at all.</summary>
    private static JObject? DrawingViewJson(DrawingView? d)
    {
        // A drawing view needs a name that is not blank and at most 200 characters; otherwise it
        // is left out.
        if (d is null || string.IsNullOrWhiteSpace(d.Name) || d.Name.Length > 200) return null;
        var json = new JObject { ["name"] = d.Name };
        if (!string.IsNullOrEmpty(d.Client)) json["client"] = d.Client;
        if (d.ViewType is { } type) json["view_type"] = type;
        // The corners are written only when each is exactly two finite numbers.
        if (Finite2(d.LeftTop) && Finite2(d.RightBottom))
        {
            json["left_top"] = new JArray(d.LeftTop![0], d.LeftTop[1]);
            json["right_bottom"] = new JArray(d.RightBottom![0], d.RightBottom[1]);
        }
        return json;
    }

    private static bool Finite2(double[]? v) => v is { Length: 2 } && v.All(x => !double.IsNaN(x) && !double.IsInfinity(x));

    /// <summary>A copy of the topic row with no assignee, for a retry when the assignee is refused.</summary>
    public static JObject WithoutAssignee(JObject topicRow)
    {
        // A deep clone leaves the caller's row untouched for a later retry.
        var copy = (JObject)topicRow.DeepClone();
        copy["assigned_to"] = JValue.CreateNull();
        return copy;
    }

    /// <summary>Same fallback for a time the database refuses: stamping it is a convenience, not the point of the import.</summary>
    public static JObject WithoutCreatedAt(JObject topicRow)
    {
        var copy = (JObject)topicRow.DeepClone();
        // The key is removed, not set to null, so the column default stamps the row.
        copy.Remove("created_at");
        return copy;
    }

    /// <summary>Only the columns of what was accepted: status, priority, assignee and due date - not the title nor the description, not type, guid, id, origin nor created_at.</summary>
    public static JObject HeaderPatch(IEnumerable<HeaderDifference> accepted)
    {
        var patch = new JObject();
        foreach (var difference in accepted)
        {
            // A difference with a null patch value is skipped, so it never clears a column. When a
            // field appears twice, the later value wins.
            if (difference is null || difference.PatchValue is null) continue;
            switch (difference.Field)
            {
                case DifferenceField.Status: patch["status_key"] = difference.PatchValue; break;
                case DifferenceField.Priority: patch["priority_key"] = difference.PatchValue; break;
                case DifferenceField.Assignee: patch["assigned_to"] = difference.PatchValue; break;
                case DifferenceField.DueDate: patch["due_date"] = difference.PatchValue; break;
            }
        }
        return patch;
    }

    /// <summary>The RPC's argument names: a PostgREST POST only reads them out of the body, not out of the path.</summary>
    public static JObject PatchArgs(Guid topicId, string expectedUpdatedAtToken, JObject patch) => new()
    {
        ["p_topic_id"] = topicId.ToString("D"),
        ["p_expected_updated_at"] = expectedUpdatedAtToken,
        ["p_patch"] = patch,
    };

    /// <summary>Fixed 'Z' form: a datum's zone - or its absence - must never be decided by a compiled format string.</summary>
    public static string InstantLiteral(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static JToken Text(string? value) =>
        value is not null && value.Trim().Length != 0 ? value : JValue.CreateNull();

    private static JToken Id(Guid? value) => value is { } g ? g.ToString("D") : JValue.CreateNull();

    private static bool Finite3(double[]? v)
    {
        if (v is not { Length: 3 }) return false;
        for (var i = 0; i < 3; i++)
            if (double.IsNaN(v[i]) || double.IsInfinity(v[i])) return false;
        return true;
    }
}
