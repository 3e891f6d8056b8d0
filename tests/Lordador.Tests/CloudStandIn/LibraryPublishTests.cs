using SmartBrowse.Models;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;

namespace Lordador.Tests.CloudStandIn;

/// <summary>A family published by one user through 003's own client (which finds the backend through
/// LORDADOR_CLOUD_URL) is in another user's community catalogue and downloads as the same bytes.</summary>
[Collection("Cloud")]
public sealed class LibraryPublishTests
{
    [Fact]
    public async Task A_published_family_is_browsed_and_downloaded_by_another_user()
    {
        await using var cloud = await CloudScope.StartAsync();
        var author = await cloud.SignUpAsync();
        var reader = await cloud.SignUpAsync();
        string rfa = Path.Combine(cloud.Scratch, "Porte 90.rfa");
        byte[] bytes = [1, 2, 3, 4];
        File.WriteAllBytes(rfa, bytes);

        string familyId = await new DalrebexApiClient(author).PublishAsync(new PublishRequest
            { FamilyDocPath = rfa, Name = "Porte 90", Category = "Portes", RevitVersion = "2024", Scope = PublishScope.Community, CopyrightDeclared = true });
        var catalog = await new SupabaseDalrebexBrowseSource(reader).GetCatalogAsync();
        string url = await new DalrebexApiClient(reader).GetDownloadUrlAsync(familyId);

        Assert.Equal("Porte 90", Assert.Single(catalog, f => f.Id == familyId).Name);
        using var http = new HttpClient();
        Assert.Equal(bytes, await http.GetByteArrayAsync(url));
    }
}
