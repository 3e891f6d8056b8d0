using Newtonsoft.Json.Linq;
using SynthesisCockpit.Services.Cloud;

namespace Lordador.Tests.CloudStandIn;

/// <summary>A project, its lot and a reservation through 004's own client (which finds the backend through
/// LORDADOR_CLOUD_URL): what one call writes the next reads, and a decision on a stale version is refused
/// with the current row.</summary>
[Collection("Cloud")]
public sealed class SynthesisReservationTests
{
    [Fact]
    public async Task A_reservation_created_is_listed_decided_and_a_stale_decision_gets_the_current_row()
    {
        await using var cloud = await CloudScope.StartAsync();
        var api = new SynthesisApiClient(await cloud.SignUpAsync());

        var project = await api.CreateProjectAsync("Tour A", "TA");
        string pid = project.Value.Id;
        Assert.True((await api.AddLotAsync(pid, "SYN", "Synthèse", "#3366FF")).Ok);
        string id = Guid.NewGuid().ToString("D");
        var created = await api.CreateReservationAsync(pid, new JObject
        {
            ["id"] = id, ["lotCode"] = "SYN", ["number"] = "R-001", ["level"] = "N1", ["hostType"] = "wall",
            ["authorDocId"] = "doc-1", ["authorDocTitle"] = "Synthese.rvt", ["revitUniqueId"] = "u-1", ["revitElementId"] = 42,
            ["geometry"] = new JObject { ["shape"] = "rect", ["width_mm"] = 200, ["height_mm"] = 100 },
        });
        var listed = await api.ListAllReservationsAsync(pid);
        var approved = await api.ActAsync(pid, id, created.Value.Version, ScActions.DecideSyn(ScActions.SynApproved));
        var stale = await api.ActAsync(pid, id, created.Value.Version, ScActions.DecideSyn(ScActions.SynRejected, "trop près"));

        Assert.True(project.Ok && created.Ok && approved.Ok);
        Assert.Equal("R-001", Assert.Single(listed.Value, r => r.Id == id).Number);
        Assert.Equal("approved", approved.Value.SynStatus);
        Assert.Equal("version_conflict", stale.Error);
        Assert.Equal(approved.Value.Version, stale.Value.Version);
    }
}
