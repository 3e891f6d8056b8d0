namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What the progress dialog shows while the files are sent. Total and Sent are bytes, and the percentage is never drawn from Sent alone — a finished file with several to go would read as done.
/// </summary>
public sealed class UploadProgress
{
    /// <summary>1-based — the bar should never read "file 0 of 3" while the first file is still sending.</summary>
    public int FileIndex { get; set; }

    public int FileCount { get; set; }

    /// <summary>
    /// Bytes of the current file only; see the class note on why Sent alone is not a percentage.
    /// </summary>
    public long Sent { get; set; }

    /// <summary>
    /// Byte size of the file being sent now.
    /// </summary>
    public long Total { get; set; }

    public string FileName { get; set; } = string.Empty;
}
