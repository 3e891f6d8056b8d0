using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// The Revit column on <c>topic_viewpoints.extras</c>, JSON under
/// <see cref="RevitNamespace"/>.
///
/// The 16 KiB ceiling is measured here before anything is written, and every
/// document read back is checked against the shape this version knows.
/// </summary>
public static class ViewpointExtrasCodec
{
    /// <summary>The namespace this generation reads and writes.</summary>
    public const string RevitNamespace = "revit";

    /// <summary>The column's hard ceiling.</summary>
    public const int MaxServerBytes = 16_384;

    /// <summary>
    /// Null members are left out of the JSON rather than written as null, which keeps the document
    /// smaller against the byte ceiling and means an absent part reads back as null.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
    };

    /// <summary>
    /// Serialises extras as extras.revit. Throws past <see cref="MaxServerBytes"/>
    /// rather than truncating: a viewpoint the client silently clipped is one it
    /// cannot replay, and one it cannot tell the author about. Throws on extras that
    /// carry <see cref="ViewpointExtras.IsUnreadable"/>, so the marker can never be
    /// written back as if it were something the server returned.
    /// </summary>
    public static string Serialize(ViewpointExtras extras)
    {
        if (extras == null) throw new ViewpointDataException("extras is null");
        if (extras.IsUnreadable)
        {
            throw new ViewpointDataException(
                "the unreadable marker is never written");
        }

        // Validation runs before serialising, so a malformed record is refused for its shape and
        // never reaches the size check.
        Validate(extras);

        string json = JsonConvert.SerializeObject(new Envelope { Revit = extras }, Settings);
        // The ceiling is counted in UTF-8 bytes, not characters: a name with non-ASCII letters
        // takes more than one byte each, so a string length under 16,384 can still be over.
        int size = Encoding.UTF8.GetByteCount(json);
        if (size > MaxServerBytes)
        {
            throw new ViewpointDataException(
                $"extras is {size} bytes, over the {MaxServerBytes} byte ceiling the column enforces");
        }
        return json;
    }

    /// <summary>
    /// Reads extras.revit. Never throws on a well-formed document it simply does not
    /// recognise: an unknown namespace is null here, because a viewpoint written by a
    /// newer client must surface as "gone somewhere else", not as a read failure.
    /// Throws on an extras.revit that claims this version's shape and does not follow
    /// it, and on JSON that is not valid or not an object at all, since then the
    /// document is not the contract and guessing would mis-drive a view.
    /// </summary>
    public static ViewpointExtras Deserialize(string json)
    {
        // An empty or whitespace column means no extras at all, and reads as null rather than
        // failing.
        if (string.IsNullOrWhiteSpace(json)) return null;

        JToken root;
        try { root = JToken.Parse(json); }
        catch (JsonException ex)
        {
            throw new ViewpointDataException("extras json is not valid JSON", ex);
        }

        // A literal JSON null at the root is treated like an empty column.
        if (root.Type == JTokenType.Null) return null;
        if (root is not JObject obj)
            throw new ViewpointDataException("extras is not a JSON object");

        JToken node = obj[RevitNamespace];
        // A document that has no "revit" member, or has it as null, belongs to another namespace
        // and reads as null.
        if (node == null || node.Type == JTokenType.Null) return null;   // not ours
        if (node is not JObject)
            throw new ViewpointDataException("extras.revit is not a JSON object");

        try
        {
            // Read the version first so a newer shape is refused on its own terms rather
            // than half-parsed into shapes this build believes it understands.
            JToken versionNode = ((JObject)node)["version"];
            // The version has to be a JSON integer: "2" as a string or 2.0 as a float is refused
            // here rather than coerced by the deserialiser.
            if (versionNode == null || versionNode.Type != JTokenType.Integer)
                throw new ViewpointDataException("extras.revit.version is missing or not an integer");

            int version = (int)versionNode;
            if (version is not 1 and not 2)
                throw new ViewpointDataException($"unsupported extras version {version}");

            // The same settings are used for reading as for writing, so the two sides stay
            // symmetric.
            ViewpointExtras extras = node.ToObject<ViewpointExtras>(JsonSerializer.Create(Settings));

            if (extras == null)
                throw new ViewpointDataException("extras.revit is empty");

            // Validate runs again after deserialising, since binding alone does not check array
            // lengths, finiteness or known names.
            Validate(extras);
            return extras;
        }
        catch (Exception ex) when (ex is not ViewpointDataException)
        {
            throw new ViewpointDataException("ViewpointExtrasCodec.Deserialize: extras.revit could not be read", ex);
        }
    }

    /// <summary>
    /// Checks the shape rather than believing it, so a corrupted column is reported
    /// as one rather than compared against as if it were real.
    /// </summary>
    private static void Validate(ViewpointExtras extras)
    {
        // This repeats the version check in Deserialize because Serialize reaches this method
        // without going through that check.
        if (extras.Version != 2 && extras.Version != 1)
            throw new ViewpointDataException($"unsupported extras version {extras.Version}");

        // No natural default: an unrecognised frame has to stay visibly unknown
        // rather than be renamed to something it is not, because that string is
        // what tells a reader whether the two sides measure the same space.
        if (extras.Frame != null
            && !ExchangeFrameKinds.TryParse(extras.Frame, out _))
        {
            throw new ViewpointDataException($"unknown exchange frame '{extras.Frame}'");
        }

        if (extras.Origin is { } o)
        {
            if (!ViewKinds.IsKnown(o.ViewKind))
                throw new ViewpointDataException($"unknown view kind '{o.ViewKind ?? "<null>"}'");
            if (string.IsNullOrEmpty(o.ViewUniqueId))
                throw new ViewpointDataException("extras.revit.source_view.id is empty");
        }

        if (extras.SectionBox is { } box)
        {
            // A box needs all of its corners and its whole transform, since replaying it places
            // the corners through that transform.
            Vec3(box.Min, "section_box.min"); Vec3(box.Max, "section_box.max");
            var t = box.Transform ?? throw new ViewpointDataException("section_box.transform is missing");
            Vec3(t.Origin, "section_box.transform.origin");
            Vec3(t.BasisX, "section_box.transform.basis_x");
            Vec3(t.BasisY, "section_box.transform.basis_y");
            Vec3(t.BasisZ, "section_box.transform.basis_z");
        }

        if (extras.CropBox is { } crop)
        {
            Vec3(crop.Min, "crop_box.min"); Vec3(crop.Max, "crop_box.max");
            var t = crop.Transform ?? throw new ViewpointDataException("crop_box.transform is missing");
            Vec3(t.Origin, "crop_box.transform.origin");
            Vec3(t.BasisX, "crop_box.transform.basis_x");
            Vec3(t.BasisY, "crop_box.transform.basis_y");
            Vec3(t.BasisZ, "crop_box.transform.basis_z");
        }

        if (extras.DrawingView is { } dv)
        {
            if (string.IsNullOrWhiteSpace(dv.Name))
                throw new ViewpointDataException("drawing_view.name is empty");
            // The limit is 200 UTF-16 characters, not bytes.
            if (dv.Name.Length > 200)
                throw new ViewpointDataException($"drawing_view.name is over {200} characters");
            // The corners come as a pair: either both are present or both are absent.
            if ((dv.LeftTop == null) != (dv.RightBottom == null))
                throw new ViewpointDataException("drawing_view carries one corner without the other");
            if (dv.LeftTop != null)
            {
                Vec2(dv.LeftTop, "drawing_view.left_top");
                Vec2(dv.RightBottom, "drawing_view.right_bottom");
            }
        }

        if (extras.ViewZoom is { } zoom)
        {
            Vec2(zoom.Min, "view_zoom.min"); Vec2(zoom.Max, "view_zoom.max");
            // The inequality is strict, so a zero-width or zero-height zoom is refused as well as
            // an inverted one.
            if (!(zoom.Min[0] < zoom.Max[0] && zoom.Min[1] < zoom.Max[1]))
                throw new ViewpointDataException("view_zoom is not a rectangle (min must be below max on both axes)");
        }

        if (extras.ClippingPlanes is { } planes)
            for (int i = 0; i < planes.Length; i++)
            {
                var p = planes[i] ?? throw new ViewpointDataException($"clipping_planes[{i}] is null");
                Vec3(p.Location, $"clipping_planes[{i}].location");
                Vec3(p.Direction, $"clipping_planes[{i}].direction");
            }
    }

    private static void Vec2(double[] v, string name)
    {
        // Null, the wrong length, NaN and ±Infinity are all refused; Json.NET can bind NaN and
        // Infinity from their literal tokens, so binding alone does not rule them out.
        if (v == null || v.Length != 2) throw new ViewpointDataException($"{name} is not a 2-number array");
        for (int i = 0; i < 2; i++)
            if (double.IsNaN(v[i]) || double.IsInfinity(v[i]))
                throw new ViewpointDataException($"{name} carries a non-finite number");
    }

    private static void Vec3(double[] v, string name)
    {
        if (v == null || v.Length != 3) throw new ViewpointDataException($"{name} is not a 3-number array");
        for (int i = 0; i < 3; i++)
            if (double.IsNaN(v[i]) || double.IsInfinity(v[i]))
                throw new ViewpointDataException($"{name} carries a non-finite number");
    }

    /// <summary>
    /// The document written to the column: extras.revit on its own.
    /// </summary>
    private sealed class Envelope
    {
        [JsonProperty("revit")] public ViewpointExtras Revit { get; init; }
    }
}
