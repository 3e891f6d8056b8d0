namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Which of the two endpoints <see cref="UploadAttemptFlowService"/> calls to put a submission on
/// review first (ftr-0362).
/// </summary>
public enum PublishStartCall
{
    /// <summary>Nothing to call yet — no manifest, the attempt was never created.</summary>
    None = 0,

    /// <summary>
    /// <c>uploadStaged/submit</c>: a first publication, which the API promotes on the
    /// spot when a trusted publisher is staged (ftr-0423).
    /// </summary>
    StagedFirstPublication = 1,

    /// <summary>
    /// <c>uploadSubmissions/startSubmission</c>, for everything <see cref="StagedFirstPublication"/>
    /// does not cover. Outside the community every publication is this call too (ftr-0022).
    /// </summary>
    StartSubmission = 2,
}
