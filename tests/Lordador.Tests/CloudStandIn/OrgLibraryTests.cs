/*
 * Each test joins two signed-up users to one organisation through the server state's Join helper,
 * with the roles given, then works through the org library client and the private browse source.
 * The first test takes a colleague's family through folder filing, folder trash and restore, then
 * family delete and purge, checking that the library version rises. The second shows a viewer can
 * read the organisation and its account overview but gets 403 on a folder write.
 */
using System.Net;
using SmartBrowse.Models;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;

namespace Lordador.Tests.CloudStandIn;

/// <summary>The organisation library through 003's own clients (SupabaseOrgLibraryClient for its writes,
/// SupabasePrivateBrowseSource for the library and its trash), in an organisation set up by the test: a
/// colleague's family lands in a folder, the folder goes to the trash with it and comes back, a family is
/// purged for good, the library version moves on each change, and a viewer is refused a write.</summary>
[Collection("Cloud")]
public sealed class OrgLibraryTests
{
    [Fact]
    public async Task A_colleagues_family_is_filed_trashed_with_its_folder_restored_and_purged()
    {
        await using var cloud = await CloudScope.StartAsync();
        var admin = await cloud.SignUpAsync();
        var editor = await cloud.SignUpAsync();
        // Both Join calls use the same organisation name, which puts the two users in one
        // organisation.
        cloud.Server.State.Join("Atelier Nord", admin.CurrentUser!.Id, "admin");
        cloud.Server.State.Join("Atelier Nord", editor.CurrentUser!.Id, "editor");
        var library = new SupabaseOrgLibraryClient(admin);
        var source = new SupabasePrivateBrowseSource(admin);
        string rfa = Path.Combine(cloud.Scratch, "Porte 90.rfa");
        File.WriteAllBytes(rfa, [1, 2, 3]);

        // The version is read before any change, so a later write must raise it.
        long before = await library.GetLibraryVersionAsync();
        var folder = await library.CreateFolderAsync("Portes");
        // The editor publishes into the admin's folder with organisation scope, so the admin's
        // source lists it.
        string familyId = await new DalrebexApiClient(editor).PublishAsync(new PublishRequest
            { FamilyDocPath = rfa, Name = "Porte 90", RevitVersion = "2024", Scope = PublishScope.Organization, FolderId = folder.Id, CopyrightDeclared = true });
        var filed = await source.GetLibraryAsync();
        Assert.Equal((familyId, folder.Id), (Assert.Single(filed.Families).Id, Assert.Single(filed.Families).FolderId));
        Assert.Equal(("admin", 1), (filed.Stats!.MyRole, Assert.Single(filed.Folders).Count));
        Assert.True(await library.GetLibraryVersionAsync() > before);

        // Returns (1, 1), matching the one folder and the one family that then appear in the
        // trash.
        Assert.Equal((1, 1), await library.DeleteFolderAsync(folder.Id));
        var trash = await source.GetTrashAsync();
        Assert.Empty((await source.GetLibraryAsync()).Folders);
        Assert.Equal((folder.Id, familyId), (Assert.Single(trash.Folders).Id, Assert.Single(trash.Families).Id));
        // Restoring the folder also brings its family back, still filed in that folder.
        Assert.True(await library.RestoreFolderAsync(folder.Id));
        Assert.Equal(folder.Id, Assert.Single((await source.GetLibraryAsync()).Families).FolderId);

        // Deleting moves the family to the trash and purging then removes it there, so it is gone
        // from both the trash and the library.
        await library.DeleteFamilyAsync(familyId);
        await library.PurgeFamilyAsync(familyId);
        Assert.Empty((await source.GetTrashAsync()).Families);
        Assert.Empty((await source.GetLibraryAsync()).Families);
    }

    [Fact]
    public async Task A_viewer_reads_the_organisation_and_its_account_overview_but_is_refused_a_write()
    {
        await using var cloud = await CloudScope.StartAsync();
        var admin = await cloud.SignUpAsync("Anne Martin");
        var viewer = await cloud.SignUpAsync("Bruno Petit");
        cloud.Server.State.Join("Atelier Nord", admin.CurrentUser!.Id, "admin");
        cloud.Server.State.Join("Atelier Nord", viewer.CurrentUser!.Id, "viewer");
        var library = new SupabaseOrgLibraryClient(viewer);

        var org = await library.GetOrgAsync();
        // The refused write reaches the caller as HttpRequestException, with the status kept on
        // it.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => library.CreateFolderAsync("Fenêtres"));
        var overview = await new SupabaseAccountOverviewClient(viewer).GetAsync();

        Assert.Equal(("Atelier Nord", false), (org.Name, org.IsAdmin));
        // The names are compared in order, admin first.
        Assert.Equal(["Anne Martin", "Bruno Petit"], org.Members.Select(m => m.Name));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("viewer", (await new SupabasePrivateBrowseSource(viewer).GetLibraryAsync()).Stats!.MyRole);
        var product = Assert.Single(overview.Value!.Products);
        // MemberCount is 2 because both joined users count, and MyRole matches the viewer role
        // given at join.
        Assert.Equal(("smart-browse", "Atelier Nord", "viewer", 2, false), (product.Product, product.OrgName, product.MyRole, product.MemberCount, product.Access));
    }
}
