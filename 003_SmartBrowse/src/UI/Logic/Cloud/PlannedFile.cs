using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Jeden soubor plánu nahrání: místní cesta a specifikace.</summary>
public sealed class PlannedFile
{
    /// <summary>Místní cesta k souboru.</summary>
    public string LocalPath { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new instance, so Spec is never null unless it is set to null.
    /// </summary>
    public UploadFileSpec Spec { get; set; } = new UploadFileSpec();
}
