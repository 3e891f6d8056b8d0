/*
 * Fallback cloud clients that answer every call at once, with no network work, and give the same
 * result whatever the arguments are. The detail, social and creator-profile clients return a
 * completed task whose CloudResult is a failure built from "unavailable" and 0. The
 * community-contributions client works differently: it returns a faulted task that carries a
 * CommunityApiException, so its callers meet the error when they await.
 */
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data.Cloud;

/// <summary>
/// Fallbacks for the cloud clients, used when cloud config is missing.
/// Each reports <c>unavailable</c> so callers see a clean "try again later"
/// result instead of a crash.
/// </summary>
public sealed class UnavailableFamilyDetailClient : IFamilyDetailClient {
    /// <summary>
    /// Fails before any lookup, so a detail request gets the same "unavailable" failure for every
    /// familyId.
    /// </summary>
    public Task<CloudResult<FamilyDetail>> GetDetailAsync(string familyId, CancellationToken ct = default)
        => Task.FromResult(CloudResult<FamilyDetail>.Fail("unavailable", 0));

    /// <summary>
    /// Every cursor, including null, yields this same failure.
    /// </summary>
    public Task<CloudResult<CommentPage>> GetCommentsAsync(
        string familyId, string? cursor, CancellationToken ct = default)
        => Task.FromResult(CloudResult<CommentPage>.Fail("unavailable", 0));
}

/// <summary>
/// Fallback for the write-side social client — see
/// <see cref="UnavailableFamilyDetailClient"/> for the shared rationale.
/// </summary>
public sealed class UnavailableFamilySocialClient : IFamilySocialClient {
    /// <summary>
    /// No like is recorded, and no LikeState comes back for the caller to display.
    /// </summary>
    public Task<CloudResult<LikeState>> SetLikeAsync(
        string familyId, bool like, CancellationToken ct = default)
        => Task.FromResult(CloudResult<LikeState>.Fail("unavailable", 0));

    public Task<CloudResult<bool>> SetSaveAsync(
        string familyId, bool save, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Fail("unavailable", 0));

    /// <summary>
    /// Posting fails for any body, parentId and testedRevitVersion, null ones included.
    /// </summary>
    public Task<CloudResult<PostedComment>> PostCommentAsync(
        string familyId, string body, string? parentId, string? testedRevitVersion,
        CancellationToken ct = default)
        => Task.FromResult(CloudResult<PostedComment>.Fail("unavailable", 0));

    public Task<CloudResult<bool>> DeleteCommentAsync(
        string commentId, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Fail("unavailable", 0));

    public Task<CloudResult<HelpfulState>> ToggleHelpfulAsync(
        string commentId, CancellationToken ct = default)
        => Task.FromResult(CloudResult<HelpfulState>.Fail("unavailable", 0));

    /// <summary>
    /// Reporting fails whatever reason text is given.
    /// </summary>
    public Task<CloudResult<bool>> ReportCommentAsync(
        string commentId, string reason, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Fail("unavailable", 0));
}

/// <summary>
/// Fallback for the creator-profiles client — see
/// <see cref="UnavailableFamilyDetailClient"/> for the shared rationale.
/// </summary>
public sealed class UnavailableCreatorProfilesClient : ICreatorProfilesClient {
    /// <summary>
    /// One generic helper builds the failed, completed task for each result type this client
    /// returns.
    /// </summary>
    private static Task<CloudResult<T>> Fail<T>()
        => Task.FromResult(CloudResult<T>.Fail("unavailable", 0));

    public Task<CloudResult<CreatorProfile>> GetAsync(
        string? userId, string? handle, CancellationToken ct = default)
        => Fail<CreatorProfile>();

    /// <summary>
    /// The same failure comes back for any sort, query, cursor and pageSize, including zero or
    /// negative sizes.
    /// </summary>
    public Task<CloudResult<CreatorPage>> ListAsync(
        Logic.Cloud.CreatorSort sort, string? query, string? cursor, int pageSize,
        CancellationToken ct = default)
        => Fail<CreatorPage>();

    public Task<CloudResult<CreatorFollowState>> SetFollowAsync(
        string userId, bool follow, CancellationToken ct = default)
        => Fail<CreatorFollowState>();

    public Task<CloudResult<CreatorPage>> FollowingAsync(
        string? cursor, int pageSize, CancellationToken ct = default)
        => Fail<CreatorPage>();

    public Task<CloudResult<CreatorFamilyPage>> FeedAsync(
        string? cursor, int pageSize, CancellationToken ct = default)
        => Fail<CreatorFamilyPage>();

    public Task<CloudResult<CreatorFamilyPage>> FamiliesAsync(
        string userId, string? cursor, int pageSize, CancellationToken ct = default)
        => Fail<CreatorFamilyPage>();

    public Task<CloudResult<CreatorNotifPrefs>> GetNotifPrefsAsync(
        CancellationToken ct = default)
        => Fail<CreatorNotifPrefs>();

    /// <summary>
    /// Fails for any key and value, so no preference change takes effect.
    /// </summary>
    public Task<CloudResult<CreatorNotifPrefs>> SetNotifPrefAsync(
        string key, bool value, CancellationToken ct = default)
        => Fail<CreatorNotifPrefs>();
}

/// <summary>
/// Fallback for the community-contributions client — see
/// <see cref="UnavailableFamilyDetailClient"/> for the shared rationale. Every
/// op fails with an "unavailable" community API error.
/// </summary>
public sealed class UnavailableCommunityContributionsClient : ICommunityContributionsClient {
    /// <summary>
    /// Task.FromException returns a task that is already faulted, so the exception is raised at
    /// await rather than when the method is called.
    /// </summary>
    private static Task<T> Fail<T>() => Task.FromException<T>(Unavailable());
    /// <summary>
    /// Non-generic twin of the helper above, for the operations that return a plain Task.
    /// </summary>
    private static Task Fail() => Task.FromException(Unavailable());

    /// <summary>
    /// A new exception is created for each call, built from 0, "unavailable" and an empty JObject.
    /// </summary>
    private static CommunityApiException Unavailable()
        => new(0, "unavailable", new Newtonsoft.Json.Linq.JObject());

    public Task<IReadOnlyList<CommunityContribution>> ListAsync(
        CancellationToken ct = default) => Fail<IReadOnlyList<CommunityContribution>>();

    /// <summary>
    /// Fails for every StatsPeriod, with or without a familyId.
    /// </summary>
    public Task<CommunityStats> GetStatsAsync(
        StatsPeriod period, string? familyId = null, CancellationToken ct = default)
        => Fail<CommunityStats>();

    /// <summary>
    /// Both publication starts fault, so no StagedStart or submission id reaches the later presign,
    /// confirm and submit steps.
    /// </summary>
    public Task<StagedStart> StartFirstPublicationAsync(
        CommunityPublishDetails details, CancellationToken ct = default)
        => Fail<StagedStart>();

    public Task<StagedStart> StartSubmissionAsync(
        string familyId, string revitVersion, string? changelog,
        bool replacesImages, bool replacesDocuments, CancellationToken ct = default)
        => Fail<StagedStart>();

    public Task<PresignedFile> PresignFileAsync(
        string submissionId, UploadFileSpec file, CancellationToken ct = default)
        => Fail<PresignedFile>();

    /// <summary>
    /// Confirm, remove, submit and cancel all fault the same way for any submissionId.
    /// </summary>
    public Task ConfirmFileAsync(
        string submissionId, string fileId, CancellationToken ct = default) => Fail();

    public Task RemoveFileAsync(
        string submissionId, string fileId, CancellationToken ct = default) => Fail();

    public Task SubmitAsync(string submissionId, CancellationToken ct = default) => Fail();

    public Task CancelSubmissionAsync(string submissionId, CancellationToken ct = default)
        => Fail();

    public Task UpdateDetailsAsync(
        string familyId, DetailsPatch patch, CancellationToken ct = default) => Fail();

    /// <summary>
    /// Withdraw, republish and delete fault the same way for any familyId.
    /// </summary>
    public Task WithdrawAsync(string familyId, CancellationToken ct = default) => Fail();

    public Task RepublishAsync(string familyId, CancellationToken ct = default) => Fail();

    public Task DeleteAsync(string familyId, CancellationToken ct = default) => Fail();
}
