/*
 * Turns chart slices into PNG byte arrays by building WPF visuals and rasterizing them. Both
 * public methods marshal to the dispatcher captured at construction with a synchronous Invoke, so
 * a worker thread can call them but waits until the UI thread has rendered. The donut path wraps a
 * DonutChart control in a themed Grid. The bar path draws directly onto a DrawingVisual, using
 * brushes looked up through a themed probe element. Rasterize lays out framework elements and
 * renders them at twice their logical size, and any exception in either path gives null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SmartBrowse.UI.Controls;
using Lordador.UI.Helpers;

namespace SmartBrowse.Services.Export;

/// <summary>
/// Renders chart data into PNG bytes on the UI thread.
/// A render failure returns null, so the caller can leave the chart out
/// while the data itself is still written.
/// </summary>
public sealed class WpfChartImageRenderer : IChartImageRenderer
{
    private readonly Dispatcher _ui;

    public WpfChartImageRenderer()
    {
        // The renderer is constructed on the UI thread.
        _ui = Dispatcher.CurrentDispatcher;
    }

    /// <inheritdoc />
    public byte[]? RenderDonut(IReadOnlyList<ChartSlice> slices, int sizePx)
        => _ui.Invoke(() => RenderDonutCore(slices, sizePx));

    /// <inheritdoc />
    public byte[]? RenderBars(IReadOnlyList<ChartSlice> bars, int widthPx, int heightPx)
        => _ui.Invoke(() => RenderBarsCore(bars, widthPx, heightPx));

    private byte[]? RenderDonutCore(IReadOnlyList<ChartSlice> slices, int sizePx)
    {
        try
        {
            var donut = new DonutChart
            {
                Width = sizePx,
                Height = sizePx,
                ItemsSource = (slices ?? new List<ChartSlice>())
                    .Select(s => new DonutSegment { Label = s.Label, Value = s.Value, BrushKey = s.BrushKey })
                    .ToList()
            };
            // Render inside a themed host so the control's brush and font resources resolve.
            var host = new Grid { Width = sizePx, Height = sizePx, Background = Brushes.Transparent };
            host.Children.Add(donut);

            ThemeManager.Register(host);

            return Rasterize(host, sizePx, sizePx);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SmartBrowse] RenderDonut failed: {ex}");
            return null;
        }
    }

    private byte[]? RenderBarsCore(IReadOnlyList<ChartSlice> bars, int w, int h)
    {
        try
        {
            bars ??= new List<ChartSlice>();
            // max is at least 1, so values below 1 are scaled against 1 and are not stretched to
            // full width. For example, values 0.5 and 0.2 fill 50% and 20% of the track. An empty
            // list draws no rows.
            double max = bars.Count > 0 ? Math.Max(1, bars.Max(b => b.Value)) : 1;
            // The width left over after the margins, label column and value column becomes the
            // track. For example, w=400 gives 400-16-120=264, and narrow widths are clamped to 40.
            double trackW = Math.Max(40, w - 16 - 120); // label column + value column

            // Theme-aware colors: a headless probe element lets TryFindResource resolve
            // against the themed resources; missing keys fall back to grey.
            var probe = new Grid();
            Brush B(string key) =>
                probe.TryFindResource(key) as Brush ?? Brushes.Gray;

            ThemeManager.Register(probe);

            var trackBrush = B("BgSunkenBrush");
            var labelBrush = B("Text2Brush");

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var tf = new Typeface("Inter");
                // Rows start at y=8 and step 30 px. Each label is centred in a 22 px band, and
                // each track starts at x=128 and is 16 px high. Rows that go past h fall outside
                // the bitmap.
                double y = 8;
                foreach (var bar in bars)
                {
                    var label = new FormattedText(
                        bar.Label ?? "",
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        tf, 11, labelBrush, 1.0)
                    {
                        MaxTextWidth = 114,
                        MaxLineCount = 1,
                        Trimming = TextTrimming.CharacterEllipsis
                    };
                    dc.DrawText(label, new Point(8, y + (22 - label.Height) / 2));

                    dc.DrawRectangle(trackBrush, null, new Rect(128, y, trackW, 16));
                    double fill = trackW * (bar.Value / max);
                    // The fill is at least 2 px wide, so a zero-value bar stays visible. A key
                    // that does not resolve draws in grey.
                    dc.DrawRectangle(B(bar.BrushKey), null, new Rect(128, y, Math.Max(2, fill), 16));

                    y += 30;
                }
            }
            return Rasterize(visual, w, h);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SmartBrowse] RenderBars failed: {ex}");
            return null;
        }
    }

    /// <summary>Rasterize at 2x for a crisp preview.</summary>
    private static byte[]? Rasterize(Visual visual, int logicalW, int logicalH)
    {
        // Only FrameworkElements need measuring and arranging. The bar DrawingVisual already has
        // fixed coordinates.
        if (visual is FrameworkElement fe)
        {
            fe.Measure(new Size(logicalW, logicalH));
            fe.Arrange(new Rect(0, 0, logicalW, logicalH));
            fe.UpdateLayout();
        }

        // Pixel dimensions are doubled and DPI is set to 192, so the image keeps its logical size
        // with four times the pixels. For example, a 300×300 donut becomes a 600×600 PNG.
        const double scale = 2.0;
        var bmp = new RenderTargetBitmap(
            (int)(logicalW * scale), (int)(logicalH * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(visual);

        using var ms = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        encoder.Save(ms);
        return ms.ToArray();
    }
}
