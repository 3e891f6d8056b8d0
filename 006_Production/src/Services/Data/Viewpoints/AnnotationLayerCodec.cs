using Production.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Serialize / parse the annotation layer kept with a viewpoint. Pure, with no HTTP concern —
/// so the adapter that saves and fetches it stays thin and the contract is testable in isolation.
///
/// <para><b>Serialize fails closed</b> — it rejects a null layer, a missing image size, an unknown
/// colour key, and a shape whose points do not fit its kind.</para>
///
/// <para><b>Deserialize is strict</b>: a payload whose version this build does not know, whose image
/// size is missing, whose colour key or kind is unknown, or whose shape cannot be read, is a
/// <see cref="ViewpointDataException"/>, not a partial layer.</para>
///
/// <para>The colour key is stored INSIDE the layer, so a layer is self-describing.</para>
/// </summary>
public static class AnnotationLayerCodec
{
    /// <summary>Throws <see cref="ViewpointDataException"/> when the layer cannot be serialized under the contract.</summary>
    public static string Serialize(AnnotationLayer? layer)
    {
        if (layer == null) throw new ViewpointDataException("annotation layer is null");
        if (layer.ImageWidth <= 0 || layer.ImageHeight <= 0)
            throw new ViewpointDataException("annotation layer has no image size");
        var shapes = new JArray();
        // A null shape list serialises as an empty array, but a null entry inside the list throws.
        foreach (var shape in layer.Shapes ?? new List<AnnotationShape>())
        {
            if (shape == null) throw new ViewpointDataException("a shape is null");
            if (!AnnotationPalette.IsKnown(shape.ColorKey))
                throw new ViewpointDataException("unknown colour key '" + (shape.ColorKey ?? "<null>") + "'");
            ValidatePoints(shape.Kind, shape.Points);
            var encoded = new JObject
            {
                ["kind"] = KindToStored(shape.Kind),
                ["points"] = new JArray(shape.Points),
                ["colorKey"] = shape.ColorKey,
                ["strokeWidth"] = shape.StrokeWidth,
            };
            // Text and font size are written only for text shapes. Other kinds lose any Text they
            // carried.
            if (shape.Kind == AnnotationShapeKind.Text)
            {
                encoded["text"] = shape.Text;
                encoded["fontSize"] = shape.FontSize;
            }
            shapes.Add(encoded);
        }
        var root = new JObject
        {
            ["version"] = AnnotationLayer.CurrentVersion,
            ["imageWidth"] = layer.ImageWidth,
            ["imageHeight"] = layer.ImageHeight,
            ["shapes"] = shapes,
        };
        return root.ToString(Formatting.None);
    }

    /// <summary>Throws <see cref="ViewpointDataException"/> when the payload is not a layer this build understands.</summary>
    public static AnnotationLayer Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ViewpointDataException("annotation json is empty");
        JObject root;
        try { root = JObject.Parse(json!); }
        catch (JsonException ex) { throw new ViewpointDataException("annotation json is not valid JSON", ex); }
        int version, imageWidth, imageHeight;
        try
        {
            // A missing or null value reads as 0, which the checks below reject.
            version = (int?)root["version"] ?? 0;
            imageWidth = (int?)root["imageWidth"] ?? 0;
            imageHeight = (int?)root["imageHeight"] ?? 0;
        }
        catch (Exception ex) when (ex is not ViewpointDataException)
        {
            // This catches a wrong JSON type, such as a string or a fraction in a numeric field,
            // which Newtonsoft's explicit cast throws on.
            throw new ViewpointDataException("AnnotationLayerCodec.Deserialize: version/imageWidth/imageHeight could not be read", ex);
        }
        if (version != AnnotationLayer.CurrentVersion)
            throw new ViewpointDataException("unsupported annotation version " + version);
        if (imageWidth <= 0 || imageHeight <= 0)
            throw new ViewpointDataException("annotation layer has no image size");
        if (root["shapes"] is not JArray shapeArray)
            throw new ViewpointDataException("annotation.shapes is missing");
        var shapes = new List<AnnotationShape>();
        var index = 0;
        foreach (var token in shapeArray)
        {
            try
            {
                if (token is not JObject obj) throw new ViewpointDataException("a shape is not an object");
                var kind = KindFromStored((string?)obj["kind"]);
                var colorKey = (string?)obj["colorKey"];
                if (!AnnotationPalette.IsKnown(colorKey))
                    throw new ViewpointDataException("unknown colour key '" + (colorKey ?? "<null>") + "'");
                if (obj["points"] is not JArray pointArray) throw new ViewpointDataException("a shape has no points");
                var points = new double[pointArray.Count];
                // The cast throws on a non-numeric entry, and the catch below reports the failing
                // index.
                for (var i = 0; i < points.Length; i++) points[i] = (double)pointArray[i];
                ValidatePoints(kind, points);
                shapes.Add(new AnnotationShape
                {
                    Kind = kind,
                    Points = points,
                    ColorKey = colorKey,
                    StrokeWidth = (double?)obj["strokeWidth"] ?? 2d,
                    Text = (string?)obj["text"],
                    FontSize = (double?)obj["fontSize"] ?? 0d,
                });
            }
            catch (Exception ex) when (ex is not ViewpointDataException)
            {
                throw new ViewpointDataException("AnnotationLayerCodec.Deserialize: shapes[" + index + "] could not be read", ex);
            }
            // The index advances only after a successful read, so it names the shape that failed.
            index++;
        }
        return new AnnotationLayer
        {
            Version = version,
            ImageWidth = imageWidth,
            ImageHeight = imageHeight,
            Shapes = shapes,
        };
    }

    /// <summary>Throws <see cref="ViewpointDataException"/> when the points do not fit the shape's kind.</summary>
    private static void ValidatePoints(AnnotationShapeKind kind, double[]? points)
    {
        if (points == null || points.Length % 2 != 0)
            throw new ViewpointDataException("a shape's points are not x,y pairs");
        var count = points.Length / 2;
        switch (kind)
        {
            case AnnotationShapeKind.Freehand:
                if (count < 2) throw new ViewpointDataException("a freehand shape needs at least two points");
                break;
            case AnnotationShapeKind.Text:
                if (count != 1) throw new ViewpointDataException("a text shape needs exactly one anchor");
                break;
            default:
                // Arrow, rectangle, ellipse and any other kind need exactly two anchors.
                if (count != 2) throw new ViewpointDataException("an " + kind.ToString()
                    + " shape needs exactly two points");
                break;
        }
    }

    /// <summary>The wire token for a shape kind; any other kind is written as an arrow.</summary>
    private static string KindToStored(AnnotationShapeKind kind) => kind switch
    {
        AnnotationShapeKind.Rectangle => "rectangle",
        AnnotationShapeKind.Ellipse   => "ellipse",
        AnnotationShapeKind.Freehand  => "freehand",
        AnnotationShapeKind.Text      => "text",
        _                             => "arrow",
    };

    /// <summary>The kind for a wire token; throws on anything not enumerated, so an unknown kind fails
    /// closed instead of being reinterpreted as an arrow.</summary>
    private static AnnotationShapeKind KindFromStored(string? stored) => stored switch
    {
        "arrow"     => AnnotationShapeKind.Arrow,
        "rectangle" => AnnotationShapeKind.Rectangle,
        "ellipse"   => AnnotationShapeKind.Ellipse,
        "freehand"  => AnnotationShapeKind.Freehand,
        "text"      => AnnotationShapeKind.Text,
        _ => throw new ViewpointDataException("unknown annotation shape kind '" + (stored ?? "<null>") + "'"),
    };
}
