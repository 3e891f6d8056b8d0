namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Publication state of one lot: its model version and how much changed since.</summary>
public sealed class LotPublishState
{
    /// <summary>The lot code.</summary>
    public string LotCode { get; set; }
    /// <summary>True when the lot has never been published.</summary>
    public bool NeverPublished { get; set; }
    /// <summary>Number of changes since the published version.</summary>
    public int Changed { get; set; }
    /// <summary>The published model's name.</summary>
    public string ModelName { get; set; }
    /// <summary>The published version number.</summary>
    public int VersionNo { get; set; }
    /// <summary>When the published version was made, UTC.</summary>
    public DateTime? VersionDateUtc { get; set; }
    /// <summary>Key identifying the baseline the count is measured against.</summary>
    public string BaselineKey { get; set; }
}
