/*
 * Feeds hand-written JSON replies to the cloud readers and checks the models they produce. The
 * family-detail case covers document sizes, Revit version text cut down to a year, replies
 * re-parented under their comment and cut to one level, and a deleted comment emptied of its body
 * and owner. The profile case covers handle stripping, display-name fallback, self-follow, a
 * download count beyond int range and the default badge.
 */
using Newtonsoft.Json.Linq;
using SmartBrowse.UI.Data.Cloud;

namespace Lordador.Tests.SmartBrowse;

/// <summary>
/// The family-detail and creator-profile replies, read into the cloud models (what the readers
/// do beyond SmartBrowseUI/CloudJsonTests: documents, years, comment scrubbing, profiles).
/// </summary>
public sealed class CloudJsonReaderTests
{
    [Fact]
    public void Family_detail_reads_documents_revit_years_and_scrubs_the_comment_thread()
    {
        // The reply names parent zz and carries a nested reply of its own, and c2 is deleted yet
        // marked as the caller's, so each of these inputs must be overridden by the reader.
        var o = JObject.Parse("""
        {
          "family": { "id": "f1", "name": "Valve" },
          "documents": [ { "id": "d1", "kind": "datasheet", "title": "Data", "fileName": "d.pdf", "sizeBytes": 2048, "url": "https://cdn/d.pdf" } ],
          "versions": [ { "id": "v1", "versionNumber": 1, "revitVersion": "Autodesk Revit 2023", "createdAt": "2024-01-01T00:00:00Z" } ],
          "comments": { "items": [
            { "id": "c1", "userId": "u1", "body": "Works",
              "replies": [ { "id": "r1", "parentId": "zz", "userId": "u2", "body": "Agreed", "replies": [ { "id": "deep" } ] } ] },
            { "id": "c2", "userId": "u3", "body": "secret", "deleted": true, "isMine": true }
          ] }
        }
        """);

        var d = CloudJson.ParseFamilyDetail(o);

        Assert.Equal(2048L, Assert.Single(d.Documents).SizeBytes);
        Assert.Equal("2023", Assert.Single(d.Versions).RevitVersion);
        var reply = Assert.Single(d.Comments.Items.Single(c => c.Id == "c1").Replies);
        Assert.Equal("c1", reply.ParentId);     // replies hang under their comment, one level deep
        Assert.Empty(reply.Replies);
        var c2 = d.Comments.Items.Single(c => c.Id == "c2");
        // The deleted comment keeps its id, but its body and user id come back empty and isMine
        // comes back false, although the input sent true.
        Assert.Equal((string.Empty, string.Empty, false), (c2.Body, c2.UserId, c2.IsMine));
    }

    [Fact]
    public void Creator_profile_strips_the_handle_and_never_follows_oneself()
    {
        // The empty displayName must fall back to the stripped handle. The download total exceeds
        // Int32.MaxValue and must be read as a long. Because isMe is true, iFollow must read
        // false. With no badge field, the badge is none.
        var p = CloudJson.ParseCreatorProfile(JObject.Parse("""
            { "userId": "u9", "handle": "@ana", "displayName": "", "isMe": true, "iFollow": true,
              "specialties": ["Doors", "Windows"],
              "stats": { "familiesOnline": 4, "downloadsTotal": 12345678901, "followerCount": 7 } }
            """));

        Assert.NotNull(p);
        Assert.Equal("ana", p!.Handle);
        Assert.Equal("ana", p.DisplayName);
        Assert.False(p.IFollow);
        Assert.Equal(12345678901L, p.DownloadsTotal);
        Assert.Equal(new[] { "Doors", "Windows" }, p.Specialties);
        Assert.Equal("none", p.Badge);
    }
}
