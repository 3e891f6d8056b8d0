/*
 * Client contract for creator profiles, follows, feeds and notification preferences. Every method
 * wraps its payload in a CloudResult and takes an optional cancellation token. The list,
 * following, feed and per-creator family calls page by a nullable cursor and a page size.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// Perfiles de creadores, follows, feed y notificaciones.
/// </summary>
public interface ICreatorProfilesClient
{
    Task<CloudResult<CreatorProfile>> GetAsync(string? userId, string? handle, CancellationToken ct = default);

    Task<CloudResult<CreatorPage>> ListAsync(
        CreatorSort sort, string? query, string? cursor, int pageSize, CancellationToken ct = default);

    /// <summary>
    /// The caller passes the wanted follow state as a bool instead of toggling it.
    /// </summary>
    Task<CloudResult<CreatorFollowState>> SetFollowAsync(string userId, bool follow, CancellationToken ct = default);

    Task<CloudResult<CreatorPage>> FollowingAsync(string? cursor, int pageSize, CancellationToken ct = default);

    Task<CloudResult<CreatorFamilyPage>> FeedAsync(string? cursor, int pageSize, CancellationToken ct = default);

    Task<CloudResult<CreatorFamilyPage>> FamiliesAsync(string userId, string? cursor, int pageSize, CancellationToken ct = default);

    Task<CloudResult<CreatorNotifPrefs>> GetNotifPrefsAsync(CancellationToken ct = default);

    /// <summary>
    /// Changes a single preference by key and returns the resulting preference set.
    /// </summary>
    Task<CloudResult<CreatorNotifPrefs>> SetNotifPrefAsync(string key, bool value, CancellationToken ct = default);
}
