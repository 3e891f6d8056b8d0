using CloudStandIn;
using Newtonsoft.Json.Linq;
using Production.Infrastructure.DI;
using Production.Services.Cloud;
using Production.Services.Data.Access;
using Production.Services.Data.Supabase;

namespace Lordador.Tests.CloudStandIn;

/// <summary>Production's access probe and portfolio (006's own, over its REST client): membership alone grants
/// nothing and a member cannot write the entitlement themselves; once the billing side records it, access is
/// granted and the organisation is listed under its name.</summary>
[Collection("Cloud")]
public sealed class ProductionEntitlementTests
{
    [Fact]
    public async Task A_member_is_refused_Production_until_the_organisation_buys_it_and_then_sees_it_by_name()
    {
        await using var cloud = await CloudScope.StartAsync();
        var auth = await cloud.SignUpAsync();
        var client = new SupabaseBcfClient(auth);
        var org = Guid.NewGuid();
        await client.PostAsync("sqm_org_member", new JObject { ["org_id"] = org, ["user_id"] = client.CurrentUserId, ["role"] = "admin" }, false, default);
        var rest = new SqmRestClient(auth, ProductionBackend.Url, ProductionBackend.PublishableKey);
        var probe = new SupabaseProductionAccessProbe(rest, auth, new ProductionAccessMemory());
        var portfolio = new SupabasePortfolioSource(rest, auth);

        var (selfGrant, _) = await client.PostAsync(CloudState.EntitlementTable, new JObject { ["org_id"] = org, ["status"] = "active" }, false, default);
        Assert.Equal(403, selfGrant);
        Assert.Equal(ProductionAccessKind.NoAccess, await probe.CheckAsync(default));
        Assert.Empty(await portfolio.GetOrganisationsAsync());

        cloud.Server.State.EntitleProduction(org.ToString("D"), "Atelier Nord");

        Assert.Equal(ProductionAccessKind.Granted, await probe.CheckAsync(default));
        Assert.Equal("Atelier Nord", Assert.Single(await portfolio.GetOrganisationsAsync()).Name);
    }
}
