/*
 * Serves a fixed, in-memory set of community contributions that covers the lifecycle states a
 * contributions screen has to render, so the screen can be previewed without a backend. ListAsync
 * is the only method that returns real content: on each call, BuildAll builds every fixture anew
 * from the static fixture methods. All other operations finish at once with constant or echoed
 * values and change nothing, so a later ListAsync still returns the same fixtures. Every timestamp
 * is an offset from one shared base instant, which keeps the relative ordering of dates consistent
 * across fixtures and calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Preview double for the "My Contributions" tab. Serves every lifecycle state
/// the screen must render: published, each pending/rejected/abandoned flavour,
/// withdrawn, interrupted, and a legacy category from before the vocabulary.
/// </summary>
public sealed class MockCommunityContributionsClient : ICommunityContributionsClient
{
    /// <summary>
    /// Evaluated once, when the type is initialized, and never advanced. Every fixture date is an
    /// offset from it, so repeated ListAsync calls return identical timestamps while real time
    /// since those dates keeps growing during a session.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// Ignores the token and builds a fresh list through BuildAll on each call. Callers that add
    /// to, remove from or mutate the returned items do not affect what the next call returns.
    /// </summary>
    public Task<IReadOnlyList<CommunityContribution>> ListAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CommunityContribution>>(BuildAll());

    /// <summary>
    /// Returns a default-constructed CommunityStats whatever period and familyId are passed,
    /// including a null familyId.
    /// </summary>
    public Task<CommunityStats> GetStatsAsync(StatsPeriod period, string? familyId, CancellationToken ct = default)
        => Task.FromResult(new CommunityStats());

    /// <summary>
    /// Ignores the details, so every first publication gets the same family id and submission id.
    /// </summary>
    public Task<StagedStart> StartFirstPublicationAsync(CommunityPublishDetails details, CancellationToken ct = default)
        => Task.FromResult(new StagedStart { FamilyId = "mock-new", SubmissionId = "mock-sub-new" });

    /// <summary>
    /// Echoes the given familyId so that follow-up calls still point at the caller's family. The
    /// version, changelog and replace flags are ignored, and the submission id is constant.
    /// </summary>
    public Task<StagedStart> StartSubmissionAsync(string familyId, string revitVersion, string? changelog,
        bool replacesImages, bool replacesDocuments, CancellationToken ct = default)
        => Task.FromResult(new StagedStart { FamilyId = familyId, SubmissionId = "mock-sub-resubmit" });

    /// <summary>
    /// Returns the same file id, key and URL for every file and submission. The URL's host is under
    /// the reserved .invalid top-level domain, which does not resolve, so a real PUT to it cannot
    /// reach a server.
    /// </summary>
    public Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct = default)
        => Task.FromResult(new PresignedFile { FileId = "mock-file", Key = "mock-key", Url = "https://example.invalid/put" });

    /// <summary>
    /// Completes immediately; the file is not marked confirmed anywhere, so listing is unaffected.
    /// </summary>
    public Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Completes without moving any submission out of its fixture status.
    /// </summary>
    public Task SubmitAsync(string submissionId, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Nothing is cancelled; the interrupted and pending fixtures keep their active submissions on
    /// the next list.
    /// </summary>
    public Task CancelSubmissionAsync(string submissionId, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// The patch is discarded, so edited names, descriptions or tags do not show up in later
    /// ListAsync results.
    /// </summary>
    public Task UpdateDetailsAsync(string familyId, DetailsPatch patch, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Withdraw, republish and delete all complete without touching WithdrawnAt, Status or the
    /// fixture list.
    /// </summary>
    public Task WithdrawAsync(string familyId, CancellationToken ct = default) => Task.CompletedTask;
    public Task RepublishAsync(string familyId, CancellationToken ct = default) => Task.CompletedTask;
    public Task DeleteAsync(string familyId, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Eleven fixtures with ids mg-01 to mg-11, in this order. It includes
    /// UpdateRejectedWhileWithdrawn, which combines a set WithdrawnAt with a rejected update on an
    /// approved family. In every fixture the Submissions array lists the newest submission first.
    /// </summary>
    private static List<CommunityContribution> BuildAll() => new()
    {
        Published(),
        InitialPending(),
        UpdatePending(),
        InitialRejected(),
        UpdateRejected(),
        Withdrawn(),
        UploadInterrupted(),
        InitialPendingAfterRejection(),
        PublishedWithLegacyCategory(),
        UpdateRejectedWhileWithdrawn(),
        PublishedWithGalleryOnlyUpdate(),
    };

    // ---------------- Fixtures ----------------

    private static CommunityContribution UpdateRejectedWhileWithdrawn() => new()
    {
        Id = "mg-10", Name = "Recessed Downlight 90", Category = "Éclairage",
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-150), UpdatedAt = Now.AddHours(-5), WithdrawnAt = Now.AddDays(-3),
        LatestVersion = new CommunityVersionInfo { Number = 1, RevitVersion = "2023", CreatedAt = Now.AddDays(-150) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-10-s2", Kind = "update", Status = "rejected", RevitVersion = "2025",
                ReasonCode = "inappropriate_image", ReasonNote = "The cover image shows a competitor's logo.",
                CreatedAt = Now.AddDays(-2), SubmittedAt = Now.AddDays(-2), ReviewedAt = Now.AddHours(-5) },
            new CommunitySubmission { Id = "mg-10-s1", Kind = "initial", Status = "approved", RevitVersion = "2023",
                CreatedAt = Now.AddDays(-150), SubmittedAt = Now.AddDays(-150), ReviewedAt = Now.AddDays(-149) },
        },
        DownloadsCount = 44, LikesCount = 3, RatingAverage = 4.0, RatingCount = 2, CommentsCount = 0,
    };

    /// <summary>
    /// There are three approved submissions but LatestVersion.Number is 2, so the version number
    /// does not equal the count of approved submissions. LatestVersion takes its RevitVersion 2025
    /// and its date from the newest approved submission, mg-11-s3, reviewed 2 days ago, which is
    /// also UpdatedAt.
    /// </summary>
    private static CommunityContribution PublishedWithGalleryOnlyUpdate() => new()
    {
        Id = "mg-11", Name = "Bathroom Mirror Cabinet 800", Category = "Appareils sanitaires",
        Description = "Mirror cabinet with integrated lighting.", Tags = new[] { "mirror", "bathroom" },
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-80), UpdatedAt = Now.AddDays(-2),
        LatestVersion = new CommunityVersionInfo { Number = 2, RevitVersion = "2025", CreatedAt = Now.AddDays(-2) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            // revit_version null: the submission changed no file.
            new CommunitySubmission { Id = "mg-11-s3", Kind = "update", Status = "approved", RevitVersion = "2025",
                Changelog = "Added a 1000 mm width type.", CreatedAt = Now.AddDays(-4), SubmittedAt = Now.AddDays(-4), ReviewedAt = Now.AddDays(-2) },
            new CommunitySubmission { Id = "mg-11-s2", Kind = "update", Status = "approved", RevitVersion = null,
                Changelog = "New gallery pictures.", CreatedAt = Now.AddDays(-30), SubmittedAt = Now.AddDays(-30), ReviewedAt = Now.AddDays(-29) },
            new CommunitySubmission { Id = "mg-11-s1", Kind = "initial", Status = "approved", RevitVersion = "2024",
                CreatedAt = Now.AddDays(-80), SubmittedAt = Now.AddDays(-80), ReviewedAt = Now.AddDays(-79) },
        },
        DownloadsCount = 128, LikesCount = 11, RatingAverage = 4.5, RatingCount = 9, CommentsCount = 2,
    };

    /// <summary>
    /// LatestVersion mirrors the newest approved update: number 2, RevitVersion 2024, created when
    /// mg-01-s2 was reviewed 4 days ago, matching UpdatedAt. The initial submission was 2023, so
    /// the target version can change between versions. This is the only fixture with a SourceUrl,
    /// and it sets ThumbnailUrl explicitly to null.
    /// </summary>
    private static CommunityContribution Published() => new()
    {
        Id = "mg-01", Name = "Corner Shower Enclosure", Category = "Appareils sanitaires",
        Description = "Frameless corner shower, 900x900.", Tags = new[] { "shower", "sanitary" },
        SourceUrl = "https://example.invalid/corner-shower",
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-120), UpdatedAt = Now.AddDays(-4),
        LatestVersion = new CommunityVersionInfo { Number = 2, RevitVersion = "2024", CreatedAt = Now.AddDays(-4) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-01-s2", Kind = "update", Status = "approved", RevitVersion = "2024",
                Changelog = "Fixed the connector elevation.", CreatedAt = Now.AddDays(-6), SubmittedAt = Now.AddDays(-6), ReviewedAt = Now.AddDays(-4) },
            new CommunitySubmission { Id = "mg-01-s1", Kind = "initial", Status = "approved", RevitVersion = "2023",
                CreatedAt = Now.AddDays(-120), SubmittedAt = Now.AddDays(-120), ReviewedAt = Now.AddDays(-118) },
        },
        DownloadsCount = 382, LikesCount = 24, RatingAverage = 4.8, RatingCount = 126, CommentsCount = 8,
        ThumbnailUrl = null,
    };

    /// <summary>
    /// No LatestVersion, because nothing has been approved yet. ActiveSubmission and the single
    /// Submissions entry are two separate instances with the same values: they are equal by Id
    /// (mg-02-s1) but not by reference. All counters are zero.
    /// </summary>
    private static CommunityContribution InitialPending() => new()
    {
        Id = "mg-02", Name = "Countertop Washbasin 500", Category = "Appareils sanitaires",
        Status = "pending", License = "community",
        CreatedAt = Now.AddHours(-6), UpdatedAt = Now.AddHours(-6),
        ActiveSubmission = new CommunitySubmission { Id = "mg-02-s1", Kind = "initial", Status = "pending", RevitVersion = "2024", CreatedAt = Now.AddHours(-6), SubmittedAt = Now.AddHours(-6) },
        Submissions = new[] { new CommunitySubmission { Id = "mg-02-s1", Kind = "initial", Status = "pending", RevitVersion = "2024", CreatedAt = Now.AddHours(-6), SubmittedAt = Now.AddHours(-6) } },
        DownloadsCount = 0, LikesCount = 0, RatingAverage = 0, RatingCount = 0, CommentsCount = 0,
    };

    /// <summary>
    /// The family stays "approved" on version 1 (RevitVersion 2023) while a pending update
    /// targeting 2024 is active. As in the other pending fixtures, ActiveSubmission is a separate
    /// copy of the first Submissions entry.
    /// </summary>
    private static CommunityContribution UpdatePending() => new()
    {
        Id = "mg-03", Name = "Wall-Hung WC, Concealed Frame", Category = "Appareils sanitaires",
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-200), UpdatedAt = Now.AddDays(-1),
        LatestVersion = new CommunityVersionInfo { Number = 1, RevitVersion = "2023", CreatedAt = Now.AddDays(-200) },
        ActiveSubmission = new CommunitySubmission { Id = "mg-03-s2", Kind = "update", Status = "pending", RevitVersion = "2024", Changelog = "Added a larger cistern type.", CreatedAt = Now.AddDays(-1), SubmittedAt = Now.AddDays(-1) },
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-03-s2", Kind = "update", Status = "pending", RevitVersion = "2024", Changelog = "Added a larger cistern type.", CreatedAt = Now.AddDays(-1), SubmittedAt = Now.AddDays(-1) },
            new CommunitySubmission { Id = "mg-03-s1", Kind = "initial", Status = "approved", RevitVersion = "2023", CreatedAt = Now.AddDays(-200), SubmittedAt = Now.AddDays(-200), ReviewedAt = Now.AddDays(-198) },
        },
        DownloadsCount = 690, LikesCount = 41, RatingAverage = 4.6, RatingCount = 58, CommentsCount = 3,
    };

    /// <summary>
    /// Status "rejected" with no LatestVersion and no active submission. The reason code and note
    /// live only on the submission, and UpdatedAt equals that submission's ReviewedAt, 20 hours
    /// ago.
    /// </summary>
    private static CommunityContribution InitialRejected() => new()
    {
        Id = "mg-04", Name = "Kitchen Base Cabinet 600", Category = "Mobilier",
        Status = "rejected", License = "community",
        CreatedAt = Now.AddDays(-2), UpdatedAt = Now.AddHours(-20),
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-04-s1", Kind = "initial", Status = "rejected", RevitVersion = "2024",
                ReasonCode = "not_purged", ReasonNote = "Please purge the file (Manage Links, unused Materials).",
                CreatedAt = Now.AddDays(-2), SubmittedAt = Now.AddDays(-2), ReviewedAt = Now.AddHours(-20) },
        },
        DownloadsCount = 0, LikesCount = 0, RatingAverage = 0, RatingCount = 0, CommentsCount = 0,
    };

    /// <summary>
    /// The family remains "approved" on version 1 (RevitVersion 2022) after its newer update was
    /// rejected. The rejection therefore appears only on submission mg-05-s2, whose ReviewedAt, 8
    /// hours ago, is also UpdatedAt.
    /// </summary>
    private static CommunityContribution UpdateRejected() => new()
    {
        Id = "mg-05", Name = "Steel Column Base — Pinned", Category = "Structure & fixation",
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-300), UpdatedAt = Now.AddHours(-8),
        LatestVersion = new CommunityVersionInfo { Number = 1, RevitVersion = "2022", CreatedAt = Now.AddDays(-300) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-05-s2", Kind = "update", Status = "rejected", RevitVersion = "2024",
                ReasonCode = "duplicate_or_low_quality", ReasonNote = "The new geometry duplicates the base plate.",
                CreatedAt = Now.AddDays(-1), SubmittedAt = Now.AddDays(-1), ReviewedAt = Now.AddHours(-8) },
            new CommunitySubmission { Id = "mg-05-s1", Kind = "initial", Status = "approved", RevitVersion = "2022",
                CreatedAt = Now.AddDays(-300), SubmittedAt = Now.AddDays(-300), ReviewedAt = Now.AddDays(-298) },
        },
        DownloadsCount = 196, LikesCount = 19, RatingAverage = 4.8, RatingCount = 33, CommentsCount = 1,
    };

    /// <summary>
    /// Withdrawal is expressed only through WithdrawnAt; Status stays "approved". WithdrawnAt and
    /// UpdatedAt are the same instant, 10 days ago.
    /// </summary>
    private static CommunityContribution Withdrawn() => new()
    {
        Id = "mg-06", Name = "Office Desk 1600", Category = "Mobilier",
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-90), UpdatedAt = Now.AddDays(-10), WithdrawnAt = Now.AddDays(-10),
        LatestVersion = new CommunityVersionInfo { Number = 1, RevitVersion = "2023", CreatedAt = Now.AddDays(-90) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-06-s1", Kind = "initial", Status = "approved", RevitVersion = "2023", CreatedAt = Now.AddDays(-90), SubmittedAt = Now.AddDays(-90), ReviewedAt = Now.AddDays(-88) },
        },
        DownloadsCount = 57, LikesCount = 4, RatingAverage = 4.1, RatingCount = 6, CommentsCount = 0,
    };

    /// <summary>
    /// The newest fixture, dated 30 minutes back. Neither the active submission nor its history
    /// copy has SubmittedAt or ReviewedAt set, and the family has no LatestVersion.
    /// </summary>
    private static CommunityContribution UploadInterrupted() => new()
    {
        // Interrupted BEFORE the first community.submit → status "uploading".
        Id = "mg-07", Name = "Modular Electrical Distribution Board", Category = "Équipements électriques",
        Status = "pending", License = "community",
        CreatedAt = Now.AddMinutes(-30), UpdatedAt = Now.AddMinutes(-30),
        ActiveSubmission = new CommunitySubmission { Id = "mg-07-s1", Kind = "initial", Status = "uploading", RevitVersion = "2024", CreatedAt = Now.AddMinutes(-30) },
        Submissions = new[] { new CommunitySubmission { Id = "mg-07-s1", Kind = "initial", Status = "uploading", RevitVersion = "2024", CreatedAt = Now.AddMinutes(-30) } },
        DownloadsCount = 0, LikesCount = 0, RatingAverage = 0, RatingCount = 0, CommentsCount = 0,
    };

    /// <summary>
    /// Both submissions have Kind "initial": the older one was rejected with a reason, and the
    /// newer one is pending and active. With no approved submission there is no LatestVersion, and
    /// the family Status follows the pending submission.
    /// </summary>
    private static CommunityContribution InitialPendingAfterRejection() => new()
    {
        Id = "mg-08", Name = "Single Flush Door 90", Category = "Menuiseries",
        Status = "pending", License = "community",
        CreatedAt = Now.AddHours(-2), UpdatedAt = Now.AddHours(-2),
        ActiveSubmission = new CommunitySubmission { Id = "mg-08-s2", Kind = "initial", Status = "pending", RevitVersion = "2024", CreatedAt = Now.AddHours(-2), SubmittedAt = Now.AddHours(-2) },
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-08-s2", Kind = "initial", Status = "pending", RevitVersion = "2024", CreatedAt = Now.AddHours(-2), SubmittedAt = Now.AddHours(-2) },
            new CommunitySubmission { Id = "mg-08-s1", Kind = "initial", Status = "rejected", RevitVersion = "2023", ReasonCode = "rights_doubt", ReasonNote = "Please confirm you hold the rights to this profile.", CreatedAt = Now.AddDays(-5), SubmittedAt = Now.AddDays(-5), ReviewedAt = Now.AddDays(-4) },
        },
        DownloadsCount = 0, LikesCount = 0, RatingAverage = 0, RatingCount = 0, CommentsCount = 0,
    };

    /// <summary>
    /// The oldest fixture, created 500 days back, and it has one version. It has downloads and a
    /// like but RatingCount and RatingAverage are both zero, which covers the unrated case on a
    /// published family.
    /// </summary>
    private static CommunityContribution PublishedWithLegacyCategory() => new()
    {
        Id = "mg-09", Name = "Legacy Radiator 900", Category = "Chauffage (ancien)",
        Description = "Imported before the category vocabulary existed.", Tags = new[] { "legacy" },
        Status = "approved", License = "community",
        CreatedAt = Now.AddDays(-500), UpdatedAt = Now.AddDays(-30),
        LatestVersion = new CommunityVersionInfo { Number = 1, RevitVersion = "2022", CreatedAt = Now.AddDays(-500) },
        ActiveSubmission = null,
        Submissions = new[]
        {
            new CommunitySubmission { Id = "mg-09-s1", Kind = "initial", Status = "approved", RevitVersion = "2022", CreatedAt = Now.AddDays(-500), SubmittedAt = Now.AddDays(-500), ReviewedAt = Now.AddDays(-498) },
        },
        DownloadsCount = 12, LikesCount = 1, RatingAverage = 0, RatingCount = 0, CommentsCount = 0,
    };
}
