/*
 * Holds a single download event and a per-manufacturer summary of such events. Nothing here
 * computes the summary from the events; its counts are plain ints that start at 0.
 */
namespace SmartBrowse.Models;

/// <summary>One manufacturer family download.</summary>
public sealed class ManufacturerDownloadRecord
{
    public string ManufacturerName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public DateTime DownloadedAt { get; set; }
}

/// <summary>Downloads of one manufacturer, summed.</summary>
public sealed class ManufacturerDownloadStat
{
    public string ManufacturerName { get; set; } = string.Empty;
    public int DownloadCount { get; set; }
    public int FamilyCount { get; set; }
    public DateTime LastDownloadedAt { get; set; }
}
