using System;

namespace Production.Services.Data;

/// <summary>
/// One display's geometry, in display-independent units.
///
/// <para>
/// Kept free of WPF types so the arithmetic below is testable without a display.
/// </para>
/// </summary>
public struct PlacementRect
{
    /// <summary>Builds a rectangle from a left edge, a top edge, a width and a height.</summary>
    public PlacementRect(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <summary>Left edge.</summary>
    public double Left { get; }

    /// <summary>Top edge.</summary>
    public double Top { get; }

    /// <summary>Width.</summary>
    public double Width { get; }

    /// <summary>Height.</summary>
    public double Height { get; }

    /// <summary>
    /// A rectangle with positive area and a left and top edge that are numbers.
    /// </summary>
    internal bool IsUsable => Width > 0 && Height > 0 && !double.IsNaN(Left) && !double.IsNaN(Top);
}

/// <summary>
/// Decides where a dialog belongs. Pure, so it can be tested without a display.
/// </summary>
public static class DialogPlacement
{
    /// <summary>
    /// Where to put a dialog of the given size: centred over <paramref name="owner"/>, then kept on
    /// <paramref name="workArea"/> so no edge ends up beyond the screen or behind the Windows taskbar.
    /// </summary>
    public static void CentreOnOwner(
        PlacementRect owner, PlacementRect workArea,
        double width, double height,
        out double left, out double top)
    {
        // Sanitising first keeps NaN out of the centring and clamping below, which would otherwise
        // pass it through to left and top.
        width = Sanitise(width);
        height = Sanitise(height);

        // An owner whose geometry has not been measured yet is replaced by the work area.
        var frame = owner.IsUsable ? owner : workArea;

        // Centre over the frame: a 400-wide dialog over an owner at left 100, width 1000 gives 100
        // + 500 - 200 = 400.
        var desiredLeft = frame.Left + frame.Width / 2 - width / 2;
        var desiredTop = frame.Top + frame.Height / 2 - height / 2;

        // Max is applied after Min, so when the dialog is wider than the work area the left edge
        // wins and the dialog overflows to the right, never the left.
        left = Clamp(desiredLeft, workArea.Left, workArea.Left + workArea.Width - width);
        top = Clamp(desiredTop, workArea.Top, workArea.Top + workArea.Height - height);
    }

    /// <summary>
    /// Low takes priority over high when they cross, which keeps the top-left corner on screen.
    /// </summary>
    private static double Clamp(double value, double low, double high) => Math.Max(low, Math.Min(value, high));

    // NaN, infinity and negatives all mean "unmeasured" and count as zero.
    private static double Sanitise(double v) => double.IsNaN(v) || double.IsInfinity(v) || v < 0 ? 0 : v;
}
