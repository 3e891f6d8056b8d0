/*
 * Builds the PostgREST insert body for a BCF viewpoint from a draft, the storage keys and the
 * organization. ForInsert writes the fixed columns, then adds thumbnail, camera, components and
 * extras only when their builder returns a value, so an invalid part is left out instead of
 * failing the whole insert. CameraJson, ComponentsJson and ExtrasJson are public and each checks
 * its own input: finite three-component vectors, components with at least one identity, and an
 * extras string that fits the size cap and parses as a JSON object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Cloud;

/// <summary>
/// Corps de requête PostgREST pour l'écriture des points de vue BCF —
/// uniquement des JObject.
/// </summary>
internal static class ViewpointWriteBodies
{
    /// <summary>Plafond de la colonne <c>extras</c>, en octets.</summary>
    private const int ExtrasMaxBytes = 16384;

    /// <summary>
    /// snapshot_key is written exactly as given, with no trim or blank check, whereas the optional
    /// thumbnail key is trimmed and dropped when blank.
    /// </summary>
    public static JObject ForInsert(
        BcfViewpointDraft draft, Guid orgId, Guid createdBy, string snapshotKey, string? thumbKey)
    {
        if (draft == null)
            throw new ArgumentNullException(nameof(draft));
        var body = new JObject
        {
            ["org_id"] = orgId.ToString("D"),
            ["topic_id"] = draft.TopicId.ToString("D"),
            ["guid"] = draft.Guid.ToString("D"),
            ["snapshot_key"] = snapshotKey,
            ["sort_order"] = draft.SortOrder,
            ["created_by"] = createdBy.ToString("D"),
        };
        if (!string.IsNullOrWhiteSpace(thumbKey))
            body["thumb_key"] = thumbKey!.Trim();
        JObject? camera = CameraJson(draft.Camera);
        if (camera != null)
            body["camera"] = camera;
        JObject? components = ComponentsJson(draft.Components, draft.RevitVersion);
        if (components != null)
            body["components"] = components;
        JObject? extras = ExtrasJson(draft.ExtrasJson);
        if (extras != null)
            body["extras"] = extras;
        return body;
    }

    /// <summary>
    /// Objet JSON de l'<c>extras</c>, <c>null</c> s'il est absent, trop gros ou
    /// invalide ; l'omission est journalisée.
    /// </summary>
    public static JObject? ExtrasJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        // En octets UTF-8, pas en caractères.
        int bytes = System.Text.Encoding.UTF8.GetByteCount(json!);
        // The size check runs before parsing, so an oversize string is never parsed: 16384 bytes
        // passes, 16385 is dropped, and each non-ASCII character counts two to four bytes.
        if (bytes > ExtrasMaxBytes)
        {
            Serilog.Log.Warning(
                "ViewpointWriteBodies: extras de {Bytes} octets au-delà du plafond {Max} de la colonne — colonne omise",
                bytes, ExtrasMaxBytes);
            return null;
        }
        try
        {
            // A valid JSON array or scalar parses without error but is still dropped, since only
            // an object is accepted.
            if (JToken.Parse(json!) is JObject parsed)
                return parsed;
            Serilog.Log.Warning("ViewpointWriteBodies: extras qui n'est pas un objet JSON — colonne omise");
        }
        catch (JsonException ex)
        {
            // Malformed JSON makes Parse throw; it is logged with the exception and the column
            // omitted rather than failing the insert.
            Serilog.Log.Warning(ex, "ViewpointWriteBodies: extras illisible — colonne omise");
        }
        return null;
    }

    /// <summary>
    /// <c>null</c> si la caméra est absente ou que l'un de ses trois vecteurs
    /// n'a pas 3 composantes finies.
    /// <para>
    /// La caméra perspective prend <c>field_of_view</c> en degrés, la caméra
    /// orthogonale <c>view_to_world_scale</c> ; une valeur non finie ou
    /// invraisemblable est omise.
    /// </para>
    /// </summary>
    public static JObject? CameraJson(BcfCamera? camera)
    {
        if (camera == null)
            return null;
        JObject? viewPoint = Vec3(camera.Position);
        JObject? direction = Vec3(camera.Direction);
        JObject? up = Vec3(camera.Up);
        // One bad vector drops the whole camera, so a body never carries a partial camera.
        if (viewPoint == null || direction == null || up == null)
            return null;
        var inner = new JObject
        {
            ["camera_view_point"] = viewPoint,
            ["camera_direction"] = direction,
            ["camera_up_vector"] = up,
        };
        // Ordinal, case-sensitive comparison: only exactly "orthogonal" selects the orthogonal
        // form, and any other value, null included, is treated as perspective.
        bool orthogonal =
            string.Equals(camera.Type, "orthogonal", StringComparison.Ordinal);
        if (orthogonal)
        {
            // A non-finite or missing scale is simply omitted, leaving an orthogonal camera with
            // only its three vectors.
            if (Finite(camera.ViewToWorldScale))
                inner["view_to_world_scale"] = camera.ViewToWorldScale!.Value;
        }
        else if (Finite(camera.FieldOfView)
            && CameraCodec.PlausibleFieldOfViewDegrees(camera.FieldOfView!.Value) is double fov)
        {
            // field_of_view is written only when finite and accepted by
            // PlausibleFieldOfViewDegrees, and the value written is the one that method returns.
            inner["field_of_view"] = fov;
        }
        var outer = new JObject();
        // The vectors sit under a single key naming the camera kind, so the stored camera has
        // exactly one of the two forms.
        outer[orthogonal ? "orthogonal_camera" : "perspective_camera"] = inner;
        return outer;
    }

    /// <summary>
    /// Objet des composants (<c>selection[]</c>), ou <c>null</c> si aucun
    /// élément n'a d'identité IFC ou Revit.
    /// </summary>
    public static JObject? ComponentsJson(BcfComponents? components, string? revitVersion)
    {
        BcfComponent[]? selected = components?.Selected;
        // A null components object or a null Selected array gives no components column.
        if (selected == null) return null;
        var originatingSystem = OriginatingSystemFor(revitVersion);
        var selection = new JArray();
        foreach (var component in selected)
        {
            // Null entries and entries whose IFC GUID and Revit unique id are both blank are
            // skipped; kept identities are trimmed.
            if (component == null) continue;
            string? ifcGuid = Trimmed(component.IfcGuid);
            string? authoringIdentity = Trimmed(component.RevitUniqueId);
            if (ifcGuid == null && authoringIdentity == null) continue;
            var entry = new JObject();
            // ifc_guid is always present, as explicit JSON null when only the Revit id is known,
            // whereas originating_system and authoring_tool_id are omitted when missing.
            entry["ifc_guid"] = ifcGuid is null ? JValue.CreateNull() : new JValue(ifcGuid);
            if (originatingSystem != null)
                entry["originating_system"] = originatingSystem;
            if (authoringIdentity != null)
                entry["authoring_tool_id"] = authoringIdentity;
            selection.Add(entry);
        }
        // When every entry was skipped the result is null, so ForInsert leaves the column out
        // instead of writing an empty selection.
        return selection.Count == 0
            ? null
            : new JObject { ["selection"] = selection };
    }

    /// <summary>
    /// Système d'origine « Revit &lt;version&gt; », <c>null</c> sans version.
    /// </summary>
    public static string? OriginatingSystemFor(string? revitVersion)
    {
        if (string.IsNullOrWhiteSpace(revitVersion))
            return null;
        // The version is trimmed, so surrounding spaces never reach the label.
        return $"Revit {revitVersion.Trim()}";
    }

    private static JObject? Vec3(double[]? v)
    {
        // Requires exactly three components, and any NaN or infinity rejects the vector, so [1, 2,
        // NaN] returns null.
        if (v == null || v.Length != 3) return null;
        for (int i = 0; i < 3; i++)
            if (double.IsNaN(v[i]) || double.IsInfinity(v[i])) return null;
        return new JObject { ["x"] = v[0], ["y"] = v[1], ["z"] = v[2] };
    }

    /// <summary>
    /// A null value counts as not finite, so a missing scale or field of view is omitted like a NaN
    /// one.
    /// </summary>
    private static bool Finite(double? value) =>
        value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
