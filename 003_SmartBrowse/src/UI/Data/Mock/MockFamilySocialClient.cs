/*
 * Keeps like and helpful toggles per family or comment id in two in-memory dictionaries that live
 * as long as the instance, so repeated calls see earlier changes. Posting, saving, deleting and
 * reporting keep no state and simply report success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data.Mock;

public sealed class MockFamilySocialClient : IFamilySocialClient
{
    /// <summary>
    /// Keyed ordinally by family id, and a null id is stored under the empty string.
    /// </summary>
    private readonly Dictionary<string, LikeState> _likes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HelpfulState> _helpful = new(StringComparer.Ordinal);

    public Task<CloudResult<LikeState>> SetLikeAsync(string familyId, bool like, CancellationToken ct = default)
    {
        // For a new id, TryGetValue leaves s at its default, so a family starts unliked with a
        // zero count. Since the local s is what gets changed, it is written back below.
        _likes.TryGetValue(familyId ?? string.Empty, out var s);
        // Setting the same value again leaves the count alone, so like, like, unlike gives 1, 1,
        // 0. Math.Max keeps the count from dropping below zero.
        if (s.Liked != like)
        {
            s.Liked = like;
            s.LikesCount = Math.Max(0, s.LikesCount + (like ? 1 : -1));
        }
        _likes[familyId ?? string.Empty] = s;
        return Task.FromResult(CloudResult<LikeState>.Success(s));
    }

    public Task<CloudResult<bool>> SetSaveAsync(string familyId, bool save, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Success(save));

    public Task<CloudResult<PostedComment>> PostCommentAsync(string familyId, string body,
        string? parentId, string? testedRevitVersion, CancellationToken ct = default)
    {
        // The comment gets a fresh GUID id, the trimmed body and user id "me". The returned actor
        // map names "me" as "You", so the caller can show the author without another lookup.
        var c = new CloudComment
        {
            Id = Guid.NewGuid().ToString(), ParentId = parentId ?? string.Empty,
            UserId = "me", Body = (body ?? string.Empty).Trim(),
            TestedRevitVersion = testedRevitVersion ?? string.Empty,
            CreatedAt = DateTime.UtcNow, IsMine = true,
        };
        return Task.FromResult(CloudResult<PostedComment>.Success(
            new PostedComment { Comment = c, Actors = { ["me"] = new ActorInfo { Name = "You" } } }));
    }

    public Task<CloudResult<bool>> DeleteCommentAsync(string commentId, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Success(true));

    public Task<CloudResult<HelpfulState>> ToggleHelpfulAsync(string commentId, CancellationToken ct = default)
    {
        // Each call flips the flag, so three calls on a new comment give counts of 1, 0, 1. Counts
        // start at zero here, not from any HelpfulCount the comment already shows.
        _helpful.TryGetValue(commentId ?? string.Empty, out var s);
        s.Helpful = !s.Helpful;
        s.HelpfulCount = Math.Max(0, s.HelpfulCount + (s.Helpful ? 1 : -1));
        _helpful[commentId ?? string.Empty] = s;
        return Task.FromResult(CloudResult<HelpfulState>.Success(s));
    }

    public Task<CloudResult<bool>> ReportCommentAsync(string commentId, string reason, CancellationToken ct = default)
        => Task.FromResult(CloudResult<bool>.Success(true));
}
