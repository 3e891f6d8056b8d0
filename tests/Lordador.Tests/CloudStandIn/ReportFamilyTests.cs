using SmartBrowse.Services.DalrebexBrowse;

namespace Lordador.Tests.CloudStandIn;

/// <summary>The send behind the Community detail's Report button: 003's own client posts the reason and
/// description the report dialog hands back, and the backend records them against the reporting user.</summary>
[Collection("Cloud")]
public sealed class ReportFamilyTests
{
    [Fact]
    public async Task A_report_reaches_the_backend_with_its_reason_description_and_reporter()
    {
        await using var cloud = await CloudScope.StartAsync();
        var reader = await cloud.SignUpAsync();

        await new DalrebexApiClient(reader).ReportFamilyAsync("fam-1", "other", "Copie d'un catalogue");

        var report = Assert.Single(cloud.Server.State.Table("family_reports"));
        Assert.Equal("fam-1", (string?)report["familyId"]);
        Assert.Equal("other", (string?)report["reportType"]);
        Assert.Equal("Copie d'un catalogue", (string?)report["description"]);
        Assert.Equal(reader.CurrentUser.Id, (string?)report["userId"]);
    }
}
