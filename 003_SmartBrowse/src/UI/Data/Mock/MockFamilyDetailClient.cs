/*
 * Returns one fixed family detail for any family id: a rating histogram, three versions, two
 * documents, and two comments, one of which has a nested reply. Everything is built in memory on
 * each call. Timestamps are offsets from the current UTC time, so the ages shown stay the same
 * however long the app runs. The familyId only shapes the version ids, and comment paging returns
 * an empty page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>Deterministic detail/versions/docs/comments for design time (no network).</summary>
public sealed class MockFamilyDetailClient : IFamilyDetailClient
{
    public Task<CloudResult<FamilyDetail>> GetDetailAsync(string familyId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // One actor map is shared by the detail and its comment page. That way the UserId on every
        // comment and reply ("u1", "u2") resolves to a display name in either place.
        var actors = new Dictionary<string, ActorInfo>(StringComparer.Ordinal)
        {
            ["u1"] = new ActorInfo { Name = "Sam Carter" },
            ["u2"] = new ActorInfo { Name = "Dana Brooks" },
        };

        var comment1 = new CloudComment
        {
            Id = "c1", UserId = "u1",
            Body = "Loaded cleanly into our template and the parameters map straight to our schedules.",
            TestedRevitVersion = "2024", CreatedAt = now.AddDays(-4), HelpfulCount = 5,
        };
        // The reply sits in comment1.Replies with ParentId "c1", not in the top-level list, so the
        // page holds only two top-level items.
        comment1.Replies.Add(new CloudComment
        {
            Id = "r1", ParentId = "c1", UserId = "u2",
            Body = "Same here with the 2025 template.", CreatedAt = now.AddDays(-2),
        });

        // The histogram holds five counts totalling 88.
        var mine = new FamilyDetail
        {
            RatingHistogram = new[] { 1, 2, 4, 16, 65 },
            MyStars = 0,
            Actors = actors,
        };
        // Versions are added newest first, and only the first has Current set. Ids are the family
        // id plus a -v suffix, so "f42" gives "f42-v3".
        mine.Versions.Add(new FamilyVersionInfo
        {
            Id = familyId + "-v3", Version = "1.2", VersionNumber = 3,
            CreatedAt = now.AddDays(-8),
            Changelog = "Added a larger type and fixed the connector elevation.",
            SizeBytes = 943718L, Current = true, RevitVersion = "2025",
        });
        mine.Versions.Add(new FamilyVersionInfo
        {
            Id = familyId + "-v2", Version = "1.1", VersionNumber = 2,
            CreatedAt = now.AddDays(-109),
            Changelog = "Materials now use shared parameters.",
            SizeBytes = 921600L, RevitVersion = "2024",
        });
        // The oldest version carries an empty changelog.
        mine.Versions.Add(new FamilyVersionInfo
        {
            Id = familyId + "-v1", Version = "1.0", VersionNumber = 1,
            CreatedAt = now.AddDays(-254),
            Changelog = "", SizeBytes = 901120L, RevitVersion = "2023",
        });
        mine.Documents.Add(new FamilyDocument
        {
            Id = "d1", Kind = "datasheet", Title = "Technical data sheet",
            FileName = "datasheet.pdf", SizeBytes = 1258291L,
        });
        mine.Documents.Add(new FamilyDocument
        {
            Id = "d2", Kind = "type_catalog", Title = "Type catalogue",
            FileName = "types.txt", SizeBytes = 4096L,
        });
        // The comment page shares the actor map and is filled in display order: first the
        // four-day-old comment with its reply, then the fourteen-day-old one.
        mine.Comments = new CommentPage { Actors = actors };
        mine.Comments.Items.Add(comment1);
        mine.Comments.Items.Add(new CloudComment
        {
            Id = "c2", UserId = "u2",
            Body = "Good level of detail. Coarse view stays light even in a large model.",
            CreatedAt = now.AddDays(-14), HelpfulCount = 2,
        });
        return Task.FromResult(CloudResult<FamilyDetail>.Success(mine));
    }

    /// <summary>
    /// Ignores the family id and cursor and always succeeds with an empty page.
    /// </summary>
    public Task<CloudResult<CommentPage>> GetCommentsAsync(string familyId, string? cursor, CancellationToken ct = default)
        => Task.FromResult(CloudResult<CommentPage>.Success(new CommentPage()));
}
