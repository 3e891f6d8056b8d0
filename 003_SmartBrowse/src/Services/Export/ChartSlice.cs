namespace SmartBrowse.Services.Export
{
    /// <summary>A labeled numeric slice with a brush resource key.</summary>
    public sealed class ChartSlice
    {
        /// <summary>
        /// Non-negative values are assumed for slice sizing.
        /// </summary>
        public double Value { get; set; }

        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Resource key looked up for the slice colour.
        /// </summary>
        public string BrushKey { get; set; } = "Text3Brush";
    }
}
