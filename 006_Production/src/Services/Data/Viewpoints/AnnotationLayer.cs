namespace Production.Services.Data.Viewpoints;

/// <summary>The annotation layer of a viewpoint image: its pixel size and its shapes.</summary>
public sealed class AnnotationLayer
{
    /// <summary>
    /// Serialize always writes this version, and Deserialize rejects any other.
    /// </summary>
    public const int CurrentVersion = 1;

    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    /// <summary>
    /// Rebuild resets this to the current version on every edit.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public IReadOnlyList<AnnotationShape> Shapes { get; init; } = new List<AnnotationShape>();
}
