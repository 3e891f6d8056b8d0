namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>One bar of the downloads chart.</summary>
public sealed class DashboardBarPoint
{
    /// <summary>Bucket date as the server sent it.</summary>
    public string Date { get; set; } = string.Empty;
    public long Count { get; set; }

    /// <summary>0…1 against the tallest bar.</summary>
    public double HeightFraction { get; set; }
    public string DateLabel { get; set; } = string.Empty;

    /// <summary>Only a few bars carry an axis label.</summary>
    public bool ShowDateLabel { get; set; }

    /// <summary>Chart caption while the pointer is over this bar.</summary>
    public string HoverText { get; set; } = string.Empty;
}

/// <summary>One row of a downloads-by-Revit-version breakdown.</summary>
public sealed class DashboardVersionBar
{
    public string Label { get; set; } = string.Empty;
    public string ValueText { get; set; } = string.Empty;

    /// <summary>0…1 against the largest row.</summary>
    public double Fraction { get; set; }
}

/// <summary>One family of the per-family table.</summary>
public sealed class DashboardFamilyRow
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DownloadsText { get; set; } = string.Empty;
    public string RatingText { get; set; } = string.Empty;

    /// <summary>This family's share of the period's downloads, 0…1.</summary>
    public double ShareFraction { get; set; }
}
