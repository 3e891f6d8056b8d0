using System;

namespace Production.Services.Data.Viewpoints;

public sealed class ThumbnailSize
{
    public int Width { get; init; }
    public int Height { get; init; }
}

/// <summary>The size a viewpoint thumbnail is encoded at: the image scaled down (never up) into the box, its proportions kept.</summary>
public static class ThumbnailSizing
{
    public const int MaxWidth = 400;
    public const int MaxHeight = 300;

    public static ThumbnailSize? Fit(int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0) return null;
        double scale = Math.Min(1d, Math.Min((double)MaxWidth / pixelWidth, (double)MaxHeight / pixelHeight));
        return new ThumbnailSize
        {
            Width = Math.Max(1, (int)Math.Round(pixelWidth * scale)),
            Height = Math.Max(1, (int)Math.Round(pixelHeight * scale)),
        };
    }
}
