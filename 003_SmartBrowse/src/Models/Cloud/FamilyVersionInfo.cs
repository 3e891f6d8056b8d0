/*
 * Describes one published version of a cloud family. SizeBytes is nullable, so an unknown size
 * stays null rather than reading as 0.
 */
namespace SmartBrowse.Models.Cloud;

/// <summary>One published version of a cloud family.</summary>
public sealed class FamilyVersionInfo
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int VersionNumber { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Changelog { get; set; } = string.Empty;
    public long? SizeBytes { get; set; }
    public bool Current { get; set; }
    public string RevitVersion { get; set; } = string.Empty;
}
