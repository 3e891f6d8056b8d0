/*
 * Serves creator profiles, listings, follows, feeds and notification preferences from an
 * in-process catalogue, with no network calls. Each profile or family query calls Catalog to load
 * the family list, and All folds it into one profile per distinct owner name, so profiles are
 * rebuilt on every call rather than cached. The only mutable state is the _following set and the
 * _prefs field. Because Build reads _following, a follow change shows up in the next profile's
 * FollowerCount and IFollow. Every method returns an already completed task wrapped in
 * CloudResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Deterministic creator profiles for design time, derived from the same synthetic catalogue
/// as <see cref="MockDalrebexBrowseSource"/> so a creator's page lists real families — no
/// backend dependency.
/// </summary>
public sealed class MockCreatorProfilesClient : ICreatorProfilesClient
{
    private const string MeName = "Alex D.";

    /// <summary>
    /// Builds a handle by removing spaces and dots and lowercasing the rest, and a null name yields
    /// an empty handle. For example "Alex D." becomes "alexd", while hyphens stay, so "BIM-Lab"
    /// becomes "bim-lab".
    /// </summary>
    public static string HandleFor(string name)
        => (name ?? string.Empty).Replace(" ", "").Replace(".", "").ToLowerInvariant();

    /// <summary>
    /// Ids are the handle with a "u-" prefix, so two names that differ only in spaces, dots or case
    /// map to the same id.
    /// </summary>
    public static string IdFor(string name) => "u-" + HandleFor(name);

    private static List<CloudFamilyItem> Catalog()
    {
        // Blocks on the async catalogue with .Result. A failure surfaces as AggregateException and
        // is turned into an empty list, so every listing comes back empty instead of throwing.
        try { return new MockDalrebexBrowseSource().GetCatalogAsync().Result.ToList(); }
        catch (AggregateException) { return new List<CloudFamilyItem>(); }
    }

    /// <summary>
    /// Builds one profile from every family whose OwnerName equals owner exactly. Cosmetic fields
    /// such as headline, city, organisation and join date are picked from a seed taken from the
    /// id's hash and reduced to the range 0–96.
    /// </summary>
    private CreatorProfile Build(string owner, List<CloudFamilyItem> families)
    {
        var mine = families.Where(f => f.OwnerName == owner).ToList();
        string id = IdFor(owner);
        int ratings = mine.Sum(f => f.RatingCount);
        int seed = System.Math.Abs(id.GetHashCode() % 97);
        // RatingAverage weights each family's average by its rating count: 4.0 over 10 ratings and
        // 5.0 over 20 give (40 + 100) / 30 ≈ 4.67, which rounds to 4.7. Zero ratings yields 0
        // instead of dividing by zero. FollowerCount is 3 plus seed % 40, plus one while the id is
        // in _following, so seed 45 gives 8, or 9 when followed. The MeName creator never reports
        // IFollow.
        return new CreatorProfile
        {
            UserId = id,
            Handle = HandleFor(owner),
            DisplayName = owner,
            Bio = $"{owner} shares Revit families built on real projects — design-time sample.",
            Headline = seed % 2 == 0 ? "BIM modeller" : "Architect",
            OrgLabel = seed % 3 == 0 ? "Studio " + owner.Split(' ')[0] : "",
            City = seed % 2 == 0 ? "Antananarivo" : "Lyon",
            Specialties = mine.Select(f => f.Category).Where(c => !string.IsNullOrEmpty(c))
                              .Distinct().Take(3).ToList(),
            Badge = mine.Count >= 3 ? "maker" : "contributor",
            JoinedAt = System.DateTime.UtcNow.AddMonths(-(3 + seed % 20)),
            FamiliesOnline = mine.Count,
            RatingCount = ratings,
            RatingAverage = ratings == 0 ? 0 : System.Math.Round(mine.Sum(f => f.RatingAverage * f.RatingCount) / ratings, 1),
            DownloadsTotal = mine.Sum(f => f.Downloads),
            FollowerCount = 3 + seed % 40 + (_following.Contains(id) ? 1 : 0),
            IFollow = owner != MeName && _following.Contains(id),
            IsMe = owner == MeName,
        };
    }

    /// <summary>
    /// Derives creators from the catalogue's distinct non-empty owner names, in first-appearance
    /// order, and passes the full catalogue to Build for each one.
    /// </summary>
    private List<CreatorProfile> All()
    {
        var cat = Catalog();
        return cat.Select(f => f.OwnerName)
            .Where(n => !string.IsNullOrEmpty(n)).Distinct()
            .Select(n => Build(n, cat)).ToList();
    }

    public Task<CloudResult<CreatorProfile>> GetAsync(string? userId, string? handle, CancellationToken ct = default)
    {
        // Matches on exact UserId or on the handle with a leading '@' stripped, so "@alexd" finds
        // "Alex D.". An empty handle never matches by handle. No match gives a creator_not_found
        // failure with status 404.
        var c = All().FirstOrDefault(p => p.UserId == userId ||
            (!string.IsNullOrEmpty(handle) && p.Handle == handle.TrimStart('@')));
        return Task.FromResult(c is null
            ? CloudResult<CreatorProfile>.Fail("creator_not_found", 404)
            : CloudResult<CreatorProfile>.Success(c));
    }

    public Task<CloudResult<CreatorPage>> ListAsync(CreatorSort sort, string? query, string? cursor,
        int pageSize, CancellationToken ct = default)
    {
        // An empty shaped query keeps every creator. Otherwise the query is a case-insensitive
        // substring match against either the handle or the display name.
        string q = CreatorDirectory.ShapeQuery(query);
        var page = All().Where(c => q.Length == 0
            || c.Handle.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
            || c.DisplayName.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0);
        // Families and Recent sort by family count and by join date, largest or newest first. Any
        // other sort value falls back to follower count, highest first.
        page = sort switch
        {
            CreatorSort.Families => page.OrderByDescending(c => c.FamiliesOnline),
            CreatorSort.Recent   => page.OrderByDescending(c => c.JoinedAt),
            _                    => page.OrderByDescending(c => c.FollowerCount),
        };
        return Task.FromResult(CloudResult<CreatorPage>.Success(new CreatorPage { Creators = page.ToList() }));
    }

    /// <summary>
    /// Holds the ids of followed creators, compared ordinally and starting with one creator already
    /// followed. The set lasts for the instance's lifetime and is read by Build, FollowingAsync and
    /// FeedAsync.
    /// </summary>
    private readonly HashSet<string> _following = new(System.StringComparer.Ordinal) { IdFor("BIM-Lab") };

    public Task<CloudResult<CreatorFollowState>> SetFollowAsync(string? userId, bool follow, CancellationToken ct = default)
    {
        // A null id is stored as the empty string. Adding an id already present, or removing one
        // that is absent, changes nothing.
        if (follow) _following.Add(userId ?? string.Empty);
        else _following.Remove(userId ?? string.Empty);
        // Profiles are rebuilt after the set changes, so the returned FollowerCount already counts
        // the new follow. An unknown id reports zero with HasFollowerCount false.
        var c = All().FirstOrDefault(p => p.UserId == userId);
        return Task.FromResult(CloudResult<CreatorFollowState>.Success(
            new CreatorFollowState { Following = follow, FollowerCount = c?.FollowerCount ?? 0, HasFollowerCount = c != null }));
    }

    public Task<CloudResult<CreatorPage>> FollowingAsync(string? cursor, int pageSize, CancellationToken ct = default)
    {
        var mine = All().Where(c => c.IFollow).ToList();
        // FollowedAt is stamped one week ago on freshly built profiles, so every entry gets the
        // same value and nothing is stored.
        foreach (var c in mine) c.FollowedAt = System.DateTime.UtcNow.AddDays(-7);
        return Task.FromResult(CloudResult<CreatorPage>.Success(new CreatorPage { Creators = mine }));
    }

    public Task<CloudResult<CreatorFamilyPage>> FeedAsync(string? cursor, int pageSize, CancellationToken ct = default)
    {
        // Keeps only families whose OwnerId is in the followed set, newest first.
        var f = Catalog().Where(x => _following.Contains(x.OwnerId))
            .OrderByDescending(x => x.CreatedAt).ToList();
        return Task.FromResult(CloudResult<CreatorFamilyPage>.Success(new CreatorFamilyPage { Families = f }));
    }

    public Task<CloudResult<CreatorFamilyPage>> FamiliesAsync(string userId, string? cursor,
        int pageSize, CancellationToken ct = default)
    {
        var f = Catalog().Where(x => x.OwnerId == userId).OrderByDescending(x => x.CreatedAt).ToList();
        return Task.FromResult(CloudResult<CreatorFamilyPage>.Success(new CreatorFamilyPage { Families = f }));
    }

    public Task<CloudResult<CreatorNotifPrefs>> GetNotifPrefsAsync(CancellationToken ct = default)
        => Task.FromResult(CloudResult<CreatorNotifPrefs>.Success(_prefs));

    public Task<CloudResult<CreatorNotifPrefs>> SetNotifPrefAsync(string key, bool value, CancellationToken ct = default)
    {
        // Replaces the stored preferences with the result of With, so later GetNotifPrefsAsync
        // calls return the updated value.
        _prefs = _prefs.With(key, value);
        return Task.FromResult(CloudResult<CreatorNotifPrefs>.Success(_prefs));
    }

    private CreatorNotifPrefs _prefs = new();
}
