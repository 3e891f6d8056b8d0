namespace SynthesisCockpit.Services.Cloud;

/// <summary>What to download for one model version: address, name, size and version number.</summary>
internal sealed class ScVersionDownload
{
    /// <summary>
    /// SizeBytes is the expected size of the file at this address.
    /// </summary>
    public string DownloadUrl { get; set; }
    public string Name { get; set; }
    public long SizeBytes { get; set; }
    public int VersionNo { get; set; }
}
