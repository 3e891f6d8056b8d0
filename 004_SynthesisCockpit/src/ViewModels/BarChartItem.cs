/*
 * One chart bar's label, count, rounded percent, and either a hex color or a brush key.
 */
using System.Runtime.CompilerServices;

namespace SynthesisCockpit.ViewModels;

public class BarChartItem
{
    public string Label { get; set; }
    public int Count { get; set; }
    public string Color { get; set; }
    public string BrushKey { get; set; }
    public int Percent { get; set; }
}
