using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>One annotation shape: its kind, its anchors as x,y pairs in image pixels, and its style.</summary>
public sealed class AnnotationShape
{
    /// <summary>
    /// Points holds x,y pairs in image pixels. Text has one pair, freehand two or more, and other
    /// kinds exactly two. AnnotationLayerCodec enforces this when saving or loading.
    /// </summary>
    public AnnotationShapeKind Kind { get; init; }
    public double[] Points { get; init; }
    public string ColorKey { get; init; }
    public double StrokeWidth { get; init; }
    public string Text { get; init; }
    public double FontSize { get; init; }
}
