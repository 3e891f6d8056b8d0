using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;

namespace Lordador.Tests.CloudStandIn;

/// <summary>The Production bell (006's notification source) of a colleague, after a topic is created for them,
/// commented on and closed through 006's own sources: each change comes as the kind the bell shows, in the
/// order it happened, under the author's display name.</summary>
[Collection("Cloud")]
public sealed class ProductionEventsTests
{
    [Fact]
    public async Task A_colleagues_bell_names_each_change_to_a_topic_and_its_author()
    {
        await using var cloud = await CloudScope.StartAsync();
        var (client, auth, org) = await ProductionBcfTests.Organisation(cloud, "Anne Martin");
        var colleague = new SupabaseBcfClient(await cloud.SignUpAsync("Bruno Petit"));
        await client.PostAsync("sqm_org_member", new JObject { ["org_id"] = org, ["user_id"] = colleague.CurrentUserId, ["role"] = "member" }, false, default);
        var (topics, topic, project) = await ProductionBcfTests.Topic(cloud, client, auth, org, colleague.CurrentUserId);

        Assert.IsType<DataResult<BcfComment>.Ok>(await topics.AddCommentAsync(topic.Id, "Décaler la gaine", null, default));
        Assert.IsType<DataResult<BcfTopic>.Ok>(await topics.UpdateTopicHeaderAsync(new BcfTopicHeaderPatch
        {
            TopicId = topic.Id, OrgId = org, ProjectId = project, TopicStatus = BcfTopicStatus.Closed, PreviousStatus = BcfTopicStatus.Open,
            Priority = BcfPriority.Normal, AssignedTo = colleague.CurrentUserId,
        }, topic.UpdatedAtToken!, default));
        var bell = await new SupabaseNotificationSource(colleague, new SupabaseBcfDefinitionsSource(colleague), Path.Combine(cloud.Scratch, "bell")).GetAsync(default);

        Assert.Equal([ProductionNotificationKind.StatusChanged, ProductionNotificationKind.CommentAdded, ProductionNotificationKind.AssignedToYou, ProductionNotificationKind.TopicCreated],
            bell.Select(n => n.Kind));
        Assert.All(bell, n => Assert.Equal("Anne Martin", n.ActorName));
    }
}
