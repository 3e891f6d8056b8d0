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
        Assert.Equal(new[] { "g1" }, d.Gallery.Select(g => g.Id));
        Assert.Equal(new[] { "v2", "v1" }, d.Versions.Select(v => v.Id));
        Assert.Equal(new[] { 3, 0, 0, 0, 12 }, d.RatingHistogram);
        Assert.Equal(5, d.MyStars);
        var c = Assert.Single(d.Comments.Items);
        Assert.Equal("c2", Assert.Single(c.Replies).Id);
        Assert.True(d.Comments.HasMore);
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

        Assert.Equal("community", feed.Surface);
        Assert.Equal(new[] { "creator_new_family", "comment_reply" }, feed.Events.Select(e => e.Kind));
        Assert.Equal("maker", feed.Events[0].CreatorHandle);
        Assert.Equal("Bo", feed.Events[1].ActorName);
        Assert.Equal(3, feed.TotalUnreadCount);
        Assert.Equal(4, feed.CreatorFamilyCount);
    }

    [Fact]
    public void Notifications_fall_back_to_the_legacy_items_list()
    {
        var feed = CloudJson.ParseNotifications(JObject.Parse(
            """{ "items": [ { "manufacturerId": "m1", "manufacturerName": "Acme", "newCount": 0 } ], "totalUnreadCount": 0 }"""));

        var n = Assert.Single(feed.Events);
        Assert.Equal("new_family", n.Kind);
        Assert.Equal(1, n.Count);
        Assert.Equal(0, feed.TotalUnreadCount);
    }

    [Fact]
    public void Comment_page_accepts_the_raw_edge_function_shape_with_its_own_actors()
    {
        var raw = JObject.Parse("""
        { "comments": { "items": [ { "id": "c1", "userId": "u1" } ], "hasMore": true },
          "actors": { "u1": { "name": "Ana", "avatarUrl": "https://a" } } }
        """);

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
        Assert.Equal(("o1", "Studio", true, 3), (lib.OrgId, lib.OrgName, lib.CanManage, lib.MemberCount));
        Assert.True(lib.Members[0].IsMe);
        Assert.True(lib.Members[1].Pending);
        Assert.Null(a.Products[1].OrgId);
    }
}
