/*
 * Checks BCF reviews through the production sources on a fresh cloud scope. The helper
 * Organisation signs up a user, posts an admin membership and the status and priority options
 * through the REST client, then records the entitlement in server state. Topic creates a session
 * and a topic in it under a new project id, and BcfImportTests reuses both helpers. The tests
 * cover comment read-back and the stale-token conflict, a viewpoint image written from one local
 * folder and read from another, and analytics over two periods.
 */
using Lordador.Auth.Supabase;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;

namespace Lordador.Tests.CloudStandIn;

/// <summary>A BCF review through 006's own sources, built as the module builds them (the REST client from
/// ProductionBackend.Url, the viewpoint store from its own backend address, both through LORDADOR_CLOUD_URL),
/// in an organisation that bought Production: a session created can be listed, a topic created is read back
/// with its comments, a patch carrying a stale freshness token comes back as a conflict, a viewpoint image
/// uploaded is read back, and the analytics keep the topics of the period asked.</summary>
[Collection("Cloud")]
public sealed class ProductionBcfTests
{
    /// <summary>What an organisation's administrator sets up on the web: membership and the catalogues; and
    /// the entitlement, which only the billing side (the stand-in's own state) records.</summary>
    internal static async Task<(SupabaseBcfClient Client, ISupabaseAuthService Auth, Guid Org)> Organisation(CloudScope cloud, string? name = null)
    {
        var auth = await cloud.SignUpAsync(name);
        var client = new SupabaseBcfClient(auth);
        var org = Guid.NewGuid();
        // org is a fresh GUID, so each test gets its own organisation, with the signed-up user as
        // its admin.
        await client.PostAsync("sqm_org_member", new JObject { ["org_id"] = org, ["user_id"] = client.CurrentUserId, ["role"] = "admin" }, false, default);
        // A JArray posts three rows in one request: open and closed statuses and a normal
        // priority, the values the tests later read as BcfTopicStatus and BcfPriority.
        await client.PostAsync("sqm_field_option", new JArray(
            new JObject { ["org_id"] = org, ["field"] = "bcf_status", ["value"] = "open", ["category"] = "open", ["sort_order"] = 1 },
            new JObject { ["org_id"] = org, ["field"] = "bcf_status", ["value"] = "closed", ["category"] = "closed", ["sort_order"] = 2 },
            new JObject { ["org_id"] = org, ["field"] = "bcf_priority", ["value"] = "normal", ["rank"] = 3, ["sort_order"] = 1 }), false, default);
        // The entitlement is written straight into server state, keyed by the org id in its
        // hyphenated "D" form.
        cloud.Server.State.EntitleProduction(org.ToString("D"), "Atelier Nord");
        return (client, auth, org);
    }

    internal static async Task<(SupabaseBcfTopicSource Topics, BcfTopic Topic, Guid Project)> Topic(CloudScope cloud, SupabaseBcfClient client, ISupabaseAuthService auth, Guid org, Guid? assignee = null)
    {
        var project = Guid.NewGuid();
        var sessions = new SupabaseBcfSessionSource(client);
        // The viewpoint store keeps its local files under the scratch folder.
        var topics = new SupabaseBcfTopicSource(client, new SupabaseBcfDefinitionsSource(client), new R2ViewpointBlobStore(auth, Path.Combine(cloud.Scratch, "viewpoints")));
        var session = Assert.IsType<DataResult<BcfSession>.Ok>(await sessions.CreateSessionAsync(
            new BcfSessionDraft { OrgId = org, ProjectId = project, Name = "Coordination" }, default)).Value;
        // AssignedTo stays null unless an assignee is passed.
        var topic = Assert.IsType<DataResult<BcfTopic>.Ok>(await topics.CreateTopicAsync(
            new BcfTopicDraft { OrgId = org, ProjectId = project, BcfId = session.Id, Title = "Gaine en conflit avec la poutre", AssignedTo = assignee }, default)).Value;
        return (topics, topic, project);
    }

    [Fact]
    public async Task A_session_and_topic_created_are_read_back_with_their_comment_and_a_stale_patch_conflicts()
    {
        await using var cloud = await CloudScope.StartAsync();
        var (client, auth, org) = await Organisation(cloud);
        var (topics, topic, project) = await Topic(cloud, client, auth, org);

        Assert.IsType<DataResult<BcfComment>.Ok>(await topics.AddCommentAsync(topic.Id, "Décaler la gaine de 20 cm", null, default));

        Assert.Equal(BcfTopicStatus.Open, topic.TopicStatus);
        var listed = await topics.GetTopicsAsync(project, topic.BcfId, default);
        Assert.Equal(topic.Id, Assert.Single(listed).Id);
        var detail = await topics.GetTopicDetailAsync(topic.Id, default);
        Assert.Equal("Décaler la gaine de 20 cm", Assert.Single(detail.Comments).Body);

        var patch = new BcfTopicHeaderPatch { TopicId = topic.Id, OrgId = org, ProjectId = project, TopicStatus = BcfTopicStatus.Closed, PreviousStatus = BcfTopicStatus.Open, Priority = BcfPriority.Normal };
        // The patch carries the token the topic had when read, so it succeeds and the topic is
        // closed.
        var closed = Assert.IsType<DataResult<BcfTopic>.Ok>(await topics.UpdateTopicHeaderAsync(patch, topic.UpdatedAtToken!, default)).Value;
        Assert.Equal(BcfTopicStatus.Closed, closed.TopicStatus);
        // The same patch is sent again with the same old token. The first patch changed the topic,
        // so the token is stale, and the result is a Conflict carrying the current, closed topic.
        var stale = Assert.IsType<DataResult<BcfTopic>.Conflict>(await topics.UpdateTopicHeaderAsync(patch, topic.UpdatedAtToken!, default));
        Assert.Equal(BcfTopicStatus.Closed, stale.Current.TopicStatus);
    }

    [Fact]
    public async Task A_viewpoint_image_uploaded_to_the_cloud_store_is_read_back_on_another_machine()
    {
        await using var cloud = await CloudScope.StartAsync();
        var (client, auth, org) = await Organisation(cloud);
        var (_, topic, _) = await Topic(cloud, client, auth, org);
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];

        // The writer and the reader use different local folders, so the read below cannot be
        // served from the writer's local copy. The b => b transform passes the bytes through
        // unchanged.
        var written = await new ViewpointArtefactWriter(new R2ViewpointBlobStore(auth, Path.Combine(cloud.Scratch, "writer")), b => b)
            .WriteAsync(org, topic.Id, Guid.NewGuid(), "snapshot.png", png, default);

        // FailureCode is shown as the assertion message if the write fails.
        Assert.True(written.IsSuccess, written.FailureCode);
        Assert.Equal(png, await new R2ViewpointBlobStore(auth, Path.Combine(cloud.Scratch, "reader")).ReadAsync(written.Key!, default));
    }

    [Fact]
    public async Task The_analytics_keep_the_topics_of_the_period_and_compare_their_median_age_with_last_week()
    {
        await using var cloud = await CloudScope.StartAsync();
        var (client, auth, org) = await Organisation(cloud);
        var (_, topic, project) = await Topic(cloud, client, auth, org);
        // A timestamp 20 days back, in round-trip "o" format.
        string old = DateTimeOffset.UtcNow.AddDays(-20).ToString("o");
        // Inserting the row directly lets the test backdate created_at, which the topic source
        // would not allow.
        await client.PostAsync("sqm_bcf_topic", new JObject
        {
            ["id"] = Guid.NewGuid(), ["guid"] = Guid.NewGuid(), ["org_id"] = org, ["bcf_id"] = topic.BcfId, ["title"] = "Trémie absente",
            ["status_key"] = "open", ["origin"] = "import", ["created_at"] = old, ["updated_at"] = old,
        }, false, default);
        var analytics = new SupabaseAnalyticsSource(client, new SupabaseBcfDefinitionsSource(client));

        var week = await analytics.GetProjectAnalyticsAsync(project, AnalyticsPeriod.Last7Days);
        var month = await analytics.GetProjectAnalyticsAsync(project, AnalyticsPeriod.Last30Days);

        // The last seven days hold only the topic just created, while the last thirty also hold
        // the backdated one.
        Assert.Equal((1, 2), (week.TotalTopics, month.TotalTopics));
        // Across the month the two ages are about 0 and 20 days, so their median is 10.
        Assert.Equal((10.0, -3.0), (month.MedianAgeDays, month.MedianAgeDeltaDays));
    }
}
