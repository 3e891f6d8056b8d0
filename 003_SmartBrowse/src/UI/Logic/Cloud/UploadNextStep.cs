namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What the upload flow does after any one call of the upload protocol
/// (ftr-0362, ftr-0364) — see <see cref="UploadAttemptFlowService.ClassifyUploadResponse"/>.
/// </summary>
public enum UploadNextStep
{
    /// <summary>Carry on — the next id, the next file, or the next call.</summary>
    Success = 0,

    /// <summary>
    /// Stop where it stopped and pick the attempt up with the normal resume call later (ftr-0361).
    /// </summary>
    Paused = 1,

    /// <summary>
    /// The file fails a type or size precondition: it has to be replaced and sent again
    /// (ftr-0361).
    /// </summary>
    ReplaceFile = 2,

    /// <summary>
    /// Resume-state mismatch or a lost staging claim: restart the upload (ftr-0361).
    /// </summary>
    CancelAndRestart = 3,

    /// <summary>The submission has already ended (ftr-0361).</summary>
    Gone = 4,

    /// <summary>Transport/timeout-class failure — retry the SAME call with the SAME ids.</summary>
    Retry = 5,
}
