/*
 * Builds a small BCF archive in memory and imports it into a session created on a fresh cloud
 * scope. The archive has two open topics, one of them with a comment that points at a
 * perspective-camera viewpoint. The steps follow the import order: read the archive, gather the
 * organisation's statuses, priorities and topic types, read the session state for the archive's
 * topic guids, plan, then run the plan through the sink. The result is read back through the topic
 * source from the same server.
 */
using System.IO.Compression;
using System.Text;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Production.Services.Data.Viewpoints;

namespace Lordador.Tests.CloudStandIn;

/// <summary>A .bcfzip imported into a new session on the stand-in, through 006's runner and import sink as the module
/// builds them (BcfImportCoordinator's context read, plan and start), and read back through 006's own sources.</summary>
[Collection("Cloud")]
public sealed class BcfImportTests
{
    /// <summary>
    /// Fixed guids keep each topic's folder name equal to its Guid attribute, and tie the comment's
    /// viewpoint reference to the Viewpoints entry and the .bcfv file.
    /// </summary>
    private const string First = "b1000000-0000-4000-8000-000000000001", Second = "b1000000-0000-4000-8000-000000000002";
    private const string Viewpoint = "b1000000-0000-4000-8000-0000000000a1";

    /// <summary>
    /// leaveOpen keeps the memory stream usable after the archive is disposed. Disposal is what
    /// finishes writing the zip, so the stream is only complete after the using block.
    /// </summary>
    private static MemoryStream Bcfzip()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // A local helper that writes one UTF-8 text entry and closes its stream before the
            // next entry is created.
            void Text(string name, string text) { using var s = zip.CreateEntry(name).Open(); s.Write(Encoding.UTF8.GetBytes(text)); }
            Text("bcf.version", "<Version VersionId=\"2.1\" />");
            Text($"{First}/markup.bcf", $"""
                <Markup>
                  <Topic Guid="{First}" TopicStatus="Open"><Title>Gaine en conflit</Title></Topic>
                  <Comment Guid="b1000000-0000-4000-8000-0000000000c1"><Date>2024-03-02T09:00:00Z</Date><Author>ext@example.com</Author>
                    <Comment>Voir la vue</Comment><Viewpoint Guid="{Viewpoint}" /></Comment>
                  <Viewpoints Guid="{Viewpoint}"><Viewpoint>viewpoint.bcfv</Viewpoint></Viewpoints>
                </Markup>
                """);
            Text($"{First}/viewpoint.bcfv", $"""
                <VisualizationInfo Guid="{Viewpoint}"><PerspectiveCamera>
                  <CameraViewPoint><X>1</X><Y>2</Y><Z>3</Z></CameraViewPoint><CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection>
                  <CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector><FieldOfView>60</FieldOfView>
                </PerspectiveCamera></VisualizationInfo>
                """);
            // The second topic has no comment and no viewpoint, which is why the expected counts
            // are 2 topics, 1 viewpoint and 1 comment.
            Text($"{Second}/markup.bcf", $"""<Markup><Topic Guid="{Second}" TopicStatus="Open"><Title>Trémie absente</Title></Topic></Markup>""");
        }
        // Writing left the position at the end, so it is rewound for BcfArchiveReader.
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public async Task A_bcfzip_imported_into_a_new_session_lands_its_topics_comment_and_viewpoint()
    {
        await using var cloud = await CloudScope.StartAsync();
        // Reuses the production helper, which seeds membership, status and priority options and
        // the entitlement for a fresh organisation.
        var (client, auth, org) = await ProductionBcfTests.Organisation(cloud);
        var project = Guid.NewGuid();
        var session = Assert.IsType<DataResult<BcfSession>.Ok>(await new SupabaseBcfSessionSource(client).CreateSessionAsync(
            new BcfSessionDraft { OrgId = org, ProjectId = project, Name = "Import" }, default)).Value;
        var definitions = new SupabaseBcfDefinitionsSource(client);
        var store = new R2ViewpointBlobStore(auth, Path.Combine(cloud.Scratch, "viewpoints"));
        // The conversion delegate always returns ImageConversion.Failed. Viewpoints are stored
        // through the same blob store that the topic source reads from later.
        IBcfImportSink sink = new SupabaseBcfImportSink(client, new ImportImageWriter(store, new ViewpointArtefactWriter(store, b => b), _ => ImageConversion.Failed));

        using var file = Bcfzip();
        var archive = BcfArchiveReader.Read(file).Archive!;
        var catalogue = new ImportCatalogue
        {
            Statuses = await definitions.GetStatusDefinitionsAsync(org),
            Priorities = await definitions.GetPriorityDefinitionsAsync(org),
            Types = Assert.IsType<DataResult<IReadOnlyList<string>>.Ok>(await sink.ReadTopicTypesAsync(org)).Value,
        };
        // The session state is read only for the guids found in the archive.
        var state = Assert.IsType<DataResult<ImportSessionState>.Ok>(await sink.ReadSessionStateAsync(org, session.Id, ImportRunRules.TopicGuids(archive))).Value;
        // The mapping is proposed from the archive and the catalogue. Guid.NewGuid is passed as
        // the id factory, and the empty collection is passed through unchanged.
        var plan = BcfImportPlanner.Plan(archive, state, catalogue, [], ImportMapping.Propose(archive, catalogue), DateTimeOffset.UtcNow, Guid.NewGuid);
        var target = new ImportTarget { OrgId = org, BcfId = session.Id, IsNewSession = true, UserId = client.CurrentUserId };

        // The image delegate re-reads entries from the same file stream during the run, so the
        // stream must stay open until RunAsync returns.
        var report = await new BcfImportRunner(sink).RunAsync(plan, target, (entry, max) => BcfArchiveImages.Read(file, entry, max), null, default);

        Assert.Equal(ImportStopReason.None, report.Stop);
        Assert.Equal((2, 1, 1, SessionRemoval.None), (report.TopicsCreated, report.ViewpointsAdded, report.CommentsAdded, report.Removal));
        var topics = new SupabaseBcfTopicSource(client, definitions, store);
        var listed = await topics.GetTopicsAsync(project, session.Id, default);
        // Sorting the titles keeps the check independent of the order the source lists them in.
        Assert.Equal(["Gaine en conflit", "Trémie absente"], listed.Select(t => t.Title).Order());
        var detail = await topics.GetTopicDetailAsync(listed.Single(t => t.Title == "Gaine en conflit").Id, default);
        var viewpoint = Assert.Single(detail.Viewpoints);
        // The stored comment's ViewpointId equals the stored viewpoint's Id, so the link between
        // them survives the import.
        Assert.Equal(viewpoint.Id, Assert.Single(detail.Comments).ViewpointId);
    }
}
