using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>One bar of the rating histogram: the star level, its vote count and its length against the longest bar.</summary>
public sealed partial class HistogramRowViewModel : ObservableObject
{
    public HistogramRowViewModel(int stars)
    {
        Stars = stars;
    }

    /// <summary>1 to 5.</summary>
    public int Stars { get; }

    [ObservableProperty]
    private int _count;

    /// <summary>0…1, the bar length relative to the most voted level.</summary>
    [ObservableProperty]
    private double _fraction;

    /// <summary>Sets the count and the bar length against <paramref name="max"/> (0 when max is not positive).</summary>
    public void Set(int value, int max)
    {
        Count = value < 0 ? 0 : value;
        Fraction = max > 0 ? System.Math.Min(1d, (double)Count / max) : 0d;
    }
}
