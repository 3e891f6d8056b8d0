/*
 * Feeds hand-written JSON objects to the static readers in CloudJson, AccountOverviewJson and
 * ContributionClassifier, and checks the models they build. Each test pins a rule the readers
 * apply: entries missing an id or url are dropped, an out-of-range rating is capped, unknown kinds
 * are filtered out, and missing totals and names are derived. Older and raw response shapes are
 * still accepted. No Revit session is involved, so the class sits outside the SmartBrowseRevit
 * collection.
 */
using Newtonsoft.Json.Linq;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>The readers that turn the cloud functions' JSON into the models the windows show.</summary>
public class CloudJsonTests
{
    [Fact]
    public void FamilyDetail_reads_versions_histogram_gallery_and_threaded_comments()
    {
        var o = JObject.Parse("""
        {
          "family": { "id": "f1", "name": "Basin", "category": "Plomberie", "ratingAverage": 4.5, "ratingCount": 2 },
          "gallery": [ { "id": "g1", "label": "cover", "url": "https://x/1.png" }, { "id": "g2", "label": "no url" } ],
          "versions": [
            { "id": "v1", "versionNumber": 1, "createdAt": "2024-01-01T00:00:00Z" },
            { "id": "v2", "versionNumber": 2, "createdAt": "2024-02-01T00:00:00Z", "current": true }
          ],
          "ratingHistogram": { "5": 12, "1": 3 },
          "myStars": 7,
          "actors": { "u1": { "name": "Ana" } },
          "comments": { "items": [
              { "id": "c1", "userId": "u1", "body": "Nice", "createdAt": "2024-03-01T00:00:00Z",
                "replies": [ { "id": "c2", "parentId": "c1", "body": "Thanks" } ] },
              { "body": "no id" } ],
            "nextCursor": "abc", "hasMore": true }
        }
        """);

        var d = CloudJson.ParseFamilyDetail(o);

        Assert.Equal("Basin", d.Family!.Name);
        // g2 has no url, so only g1 is kept.
        Assert.Equal(new[] { "g1" }, d.Gallery.Select(g => g.Id));
        // v2 comes first. It is marked current and also has the higher number and the later date,
        // so this input does not show which of these decides the order.
        Assert.Equal(new[] { "v2", "v1" }, d.Versions.Select(v => v.Id));
        // The histogram is a five-slot array indexed by star minus one: key "1" fills slot 0 with
        // 3, key "5" fills slot 4 with 12, and absent stars stay 0.
        Assert.Equal(new[] { 3, 0, 0, 0, 12 }, d.RatingHistogram);
        // A myStars of 7 is capped at 5.
        Assert.Equal(5, d.MyStars);
        // The comment without an id is dropped, leaving c1 with its reply c2 nested under it.
        var c = Assert.Single(d.Comments.Items);
        Assert.Equal("c2", Assert.Single(c.Replies).Id);
        Assert.True(d.Comments.HasMore);
        // Actors are keyed by user id, so u1 resolves to Ana.
        Assert.Equal("Ana", d.Actors["u1"].Name);
    }

    [Fact]
    public void Notifications_keep_known_kinds_newest_first_and_derive_a_missing_total()
    {
        var o = JObject.Parse("""
        { "surface": "Community", "unreadCount": 2, "replyCount": 1, "creatorFamilyCount": 4,
          "events": [
            { "kind": "comment_reply", "familyId": "f1", "createdAt": "2024-01-01T00:00:00Z", "actor": { "name": "Bo", "userId": "u9" } },
            { "kind": "something_new", "familyId": "f2" },
            { "kind": "creator_new_family", "creatorHandle": "@maker", "createdAt": "2024-05-01T00:00:00Z" } ] }
        """);

        var feed = CloudJson.ParseNotifications(o);

        // The surface name is lower-cased.
        Assert.Equal("community", feed.Surface);
        // something_new is an unknown kind and is dropped; the other two are ordered by createdAt,
        // newest first, so May comes before January.
        Assert.Equal(new[] { "creator_new_family", "comment_reply" }, feed.Events.Select(e => e.Kind));
        // The leading @ of the handle is stripped.
        Assert.Equal("maker", feed.Events[0].CreatorHandle);
        // ActorName is read from the nested actor object.
        Assert.Equal("Bo", feed.Events[1].ActorName);
        // The reply has no total field, so TotalUnreadCount is derived; here it comes to 3, which
        // equals unreadCount 2 plus replyCount 1.
        Assert.Equal(3, feed.TotalUnreadCount);
        Assert.Equal(4, feed.CreatorFamilyCount);
    }

    [Fact]
    public void Notifications_fall_back_to_the_legacy_items_list()
    {
        // This older shape has no events array, only one item per manufacturer, and each item
        // becomes a new_family event.
        var feed = CloudJson.ParseNotifications(JObject.Parse(
            """{ "items": [ { "manufacturerId": "m1", "manufacturerName": "Acme", "newCount": 0 } ], "totalUnreadCount": 0 }"""));

        var n = Assert.Single(feed.Events);
        Assert.Equal("new_family", n.Kind);
        // A newCount of 0 is still read as a Count of 1.
        Assert.Equal(1, n.Count);
        // An explicit totalUnreadCount of 0 is kept as given.
        Assert.Equal(0, feed.TotalUnreadCount);
    }

    [Fact]
    public void Comment_page_accepts_the_raw_edge_function_shape_with_its_own_actors()
    {
        var raw = JObject.Parse("""
        { "comments": { "items": [ { "id": "c1", "userId": "u1" } ], "hasMore": true },
          "actors": { "u1": { "name": "Ana", "avatarUrl": "https://a" } } }
        """);

        // In this raw shape the actors sit beside the comments object, and they are picked up with
        // null as the second argument.
        var page = CloudJson.ParseCommentPage(raw, null);

        Assert.Equal("c1", Assert.Single(page.Items).Id);
        Assert.Equal("Ana", page.Actors["u1"].Name);
        // hasMore without a cursor cannot page on.
        Assert.False(page.HasMore);
    }

    [Fact]
    public void Account_overview_reads_products_org_and_members()
    {
        var o = JObject.Parse("""
        { "reportAccess": true, "products": [
            { "product": "library", "org": { "id": "o1", "name": "Studio" }, "myRole": "owner", "canManage": true,
              "access": true, "memberCount": 3, "members": [ { "name": "Ana", "role": "owner", "isMe": true }, { "role": "member", "pending": true } ] },
            { "product": "synthesis", "access": false } ] }
        """);

        var a = AccountOverviewJson.Parse(o);

        Assert.True(a.ReportAccess);
        Assert.Equal(2, a.Products.Count);
        var lib = a.Products[0];
        // MemberCount is taken from the reply (3) even though only two members are listed.
        Assert.Equal(("o1", "Studio", true, 3), (lib.OrgId, lib.OrgName, lib.CanManage, lib.MemberCount));
        Assert.True(lib.Members[0].IsMe);
        // The second member has no name and is pending, and it is still kept.
        Assert.True(lib.Members[1].Pending);
        // A product without access carries no org, so OrgId is null.
        Assert.Null(a.Products[1].OrgId);
    }

    [Fact]
    public void Manufacturer_rows_group_into_brands_and_the_directory_adds_brands_without_families()
    {
        var root = JObject.Parse("""
        { "families": [
            { "id": "f1", "name": "Lamp", "manufacturerId": "m1", "manufacturerName": "Acme", "collectionId": "c1", "downloads": 4 },
            { "id": "f2", "name": "Spot", "manufacturerId": "m1", "collectionId": "gone", "downloads": 6 },
            { "id": "f3", "name": "Tap", "manufacturerId": "m2", "manufacturerName": "Beta" },
            { "id": "f4", "name": "Orphan" } ],
          "collections": [ { "id": "c1", "manufacturerId": "m1", "name": "Lights", "count": 99 } ] }
        """);

        // Groups family rows by manufacturerId; f4 has no manufacturer and ends up in no group.
        var rows = CloudJson.GroupManufacturers(root, Array.Empty<string>());

        // Groups appear in first-seen order: m1, then m2.
        Assert.Equal(new[] { "m1", "m2" }, rows.Select(m => m.Id));
        var acme = rows[0];
        // f2 has no manufacturerName and takes Acme from its group; DownloadsTotal adds 4 and 6 to
        // give 10.
        Assert.Equal(("Acme", 10), (acme.Families[1].ManufacturerName, acme.DownloadsTotal));
        // f2's collectionId "gone" matches no listed collection, so its CollectionName is an empty
        // string.
        Assert.Equal(("Lights", ""), (acme.Families[0].CollectionName, acme.Families[1].CollectionName));
        Assert.Equal(1, Assert.Single(acme.Collections).Count);   // recounted from the rows received

        // The directory fixes the brand list: names and follower counts come from its entries,
        // families from the grouped rows.
        var merged = CloudJson.MergeBrandDirectory(rows, JArray.Parse("""
            [ { "id": "m3", "name": "Zeta", "followerCount": 7 }, { "id": "m1", "name": "Acme Ltd", "following": false }, { "id": "m1" } ]
            """));

        Assert.Equal(new[] { "m1", "m3" }, merged.Select(m => m.Id));   // m2 is not in the directory, m1 listed once
        // The directory name Acme Ltd replaces the name taken from the family rows, and the two
        // grouped families stay attached.
        Assert.Equal(("Acme Ltd", 2), (merged[0].Name, merged[0].Families.Count));
        Assert.Empty(merged[1].Families);
        Assert.Equal(7, merged[1].Followers);
    }

    [Fact]
    public void Contributions_list_is_read_and_classified_with_the_to_do_first()
    {
        // Array entries that are not objects, like the trailing string, are skipped.
        var list = CloudJson.ParseContributions(JObject.Parse("""
        { "families": [
            { "id": "live", "status": "approved", "updatedAt": "2024-05-01T00:00:00Z", "downloadsCount": 12,
              "latestVersion": { "number": 3, "revitVersion": "2024" },
              "submissions": [ { "id": "s1", "kind": "initial", "status": "approved" } ] },
            { "id": "refused", "status": "rejected", "updatedAt": "2024-01-01T00:00:00Z",
              "submissions": [ { "id": "s2", "kind": "initial", "status": "rejected", "reasonCode": "not_purged" } ] },
            "not an object" ] }
        """));

        // With null for the set of opened submissions, the rejection still counts as To do.
        var views = ContributionClassifier.ClassifyAll(list, null);

        // To do sorts first: the rejected family leads although its updatedAt is older.
        Assert.Equal(new[] { "refused", "live" }, views.Select(v => v.Model.Id));
        Assert.Equal((ContributionState.InitialRejected, true, "not_purged"),
            (views[0].Primary, views[0].IsToDo, views[0].RejectedSubmission!.ReasonCode));
        Assert.Equal((ContributionState.Published, 12L, 3), (views[1].Primary, views[1].Model.DownloadsCount, views[1].Model.LatestVersion!.Number));
        // Only the rejected family counts towards To do.
        Assert.Equal(1, ContributionClassifier.ToDoCount(views));
    }

    [Fact]
    public void Community_stats_read_kpis_series_and_both_kinds_of_feedback()
    {
        var s = CloudJson.ParseCommunityStats(JObject.Parse("""
        { "period": "7d", "bucket": "day", "kpis": { "downloads": 9, "downloadsPrev": null, "ratingAverage": 4.2 },
          "series": [ { "date": "2024-05-01", "count": 4 }, { "date": "2024-05-02" } ],
          "myByRevitVersion": [ { "version": "2024", "count": 3 } ],
          "recentFeedback": [
            { "type": "rating", "familyId": "f1", "stars": 4, "body": "ignored" },
            { "type": "comment", "familyId": "f2", "commentId": "c1", "body": "Great", "stars": 5 } ],
          "unanswered": { "count": 1, "items": [ { "familyId": "f2", "commentId": "c1" } ] } }
        """));

        // A null downloadsPrev reads as 0.
        Assert.Equal((9L, 0L), (s.Kpis.Downloads, s.Kpis.DownloadsPrev));
        // A series point without a count reads as 0.
        Assert.Equal(new[] { 4L, 0L }, s.Series.Select(p => p.Count));
        Assert.Equal("2024", Assert.Single(s.MyByRevitVersion).Version);
        // For a rating the body is dropped, and for a comment the stars are dropped, so each kind
        // keeps only its own field.
        Assert.Equal(((int?)4, (string?)null), (s.RecentFeedback[0].Stars, s.RecentFeedback[0].Body));
        Assert.Equal(((int?)null, (string?)"Great"), (s.RecentFeedback[1].Stars, s.RecentFeedback[1].Body));
        Assert.Equal("c1", Assert.Single(s.Unanswered.Items).CommentId);
    }
}
