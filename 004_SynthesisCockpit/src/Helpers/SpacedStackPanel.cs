/*
 * Lays children end to end along Orientation like a StackPanel, putting Spacing device-independent
 * pixels between consecutive visible children only. MeasureOverride sums the visible desired sizes
 * along the stacking axis, keeps the largest cross size and adds the gaps. ArrangeOverride walks
 * the children in the same order with a running offset. Collapsed children take no room and add no
 * gap.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// StackPanel qui ajoute un espace fixe entre les enfants visibles, sans fausser la mesure.
/// </summary>
public class SpacedStackPanel : StackPanel
{
    /// <summary>Marge en DIP ajoutée entre les enfants consécutifs visibles.</summary>
    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>
    /// Both layout flags make any Spacing change rerun measure and arrange.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(
            nameof(Spacing), typeof(double), typeof(SpacedStackPanel),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    protected override Size MeasureOverride(Size availableSize)
    {
        double spacing = Spacing;
        bool isHorizontal = Orientation == Orientation.Horizontal;
        double totalMain = 0;
        double maxCross = 0;
        int visibleCount = 0;

        foreach (UIElement child in InternalChildren)
        {
            // Every child, collapsed ones included, is measured against the full available size
            // before being skipped.
            child.Measure(availableSize);
            if (child.Visibility == Visibility.Collapsed) continue;

            Size d = child.DesiredSize;
            if (isHorizontal)
            {
                totalMain += d.Width;
                maxCross = Math.Max(maxCross, d.Height);
            }
            else
            {
                totalMain += d.Height;
                maxCross = Math.Max(maxCross, d.Width);
            }
            visibleCount++;
        }

        // Gaps go only between visible children: 3 visible with Spacing 8 add 16, and Max keeps
        // zero visible children from giving -8.
        double spacingTotal = spacing * Math.Max(0, visibleCount - 1);
        return isHorizontal
            ? new Size(totalMain + spacingTotal, maxCross)
            : new Size(maxCross, totalMain + spacingTotal);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double spacing = Spacing;
        bool isHorizontal = Orientation == Orientation.Horizontal;
        double offset = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            Size d = child.DesiredSize;
            if (isHorizontal)
            {
                // Each child gets its desired length along the stacking axis but is stretched to
                // the panel's full cross size.
                child.Arrange(new Rect(offset, 0, d.Width, finalSize.Height));
                // A gap is also added after the last child, but no later child uses it.
                offset += d.Width + spacing;
            }
            else
            {
                child.Arrange(new Rect(0, offset, finalSize.Width, d.Height));
                offset += d.Height + spacing;
            }
        }

        return finalSize;
    }
}
