/*
 * Single social actions on a family or a comment, each wrapped in a CloudResult.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// Interacciones de una sola invocación sobre la familia activa. Sin estado compartido.
/// </summary>
public interface IFamilySocialClient
{
    Task<CloudResult<LikeState>> SetLikeAsync(string familyId, bool like, CancellationToken ct = default);

    /// <summary>
    /// Like and save take the wanted end state as a bool.
    /// </summary>
    Task<CloudResult<bool>> SetSaveAsync(string familyId, bool save, CancellationToken ct = default);

    Task<CloudResult<PostedComment>> PostCommentAsync(string familyId, string body, string? parentId, string? testedRevitVersion, CancellationToken ct = default);

    Task<CloudResult<bool>> DeleteCommentAsync(string commentId, CancellationToken ct = default);

    /// <summary>
    /// Unlike like and save, no state is passed here, so the returned HelpfulState carries the
    /// state after the toggle.
    /// </summary>
    Task<CloudResult<HelpfulState>> ToggleHelpfulAsync(string commentId, CancellationToken ct = default);

    Task<CloudResult<bool>> ReportCommentAsync(string commentId, string reason, CancellationToken ct = default);
}
