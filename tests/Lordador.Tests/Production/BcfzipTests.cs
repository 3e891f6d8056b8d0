/*
 * Builds a small .bcfzip in memory: a version file, one topic's markup, its viewpoint and a
 * snapshot. BcfArchiveReader reads it back, BcfArchiveImages reads its snapshot, and
 * BcfImportPlanner plans it into an empty import session. The three GUIDs tie the markup's topic,
 * comment and viewpoint to each other, so a broken link shows up in the read and in the plan.
 */
using System.IO.Compression;
using System.Text;
using Production.Models;
using Production.Services.Data.Bcfzip;

namespace Lordador.Tests.Production;

/// <summary>A .bcfzip written here, read back and planned into an empty session.</summary>
public class BcfzipTests
{
    internal const string TopicGuid = "a1b2c3d4-0000-4000-8000-000000000001";
    internal const string ViewpointGuid = "a1b2c3d4-0000-4000-8000-0000000000a1";
    internal const string CommentGuid = "a1b2c3d4-0000-4000-8000-0000000000c1";

    // A 1×1 PNG.
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// Each flag drops one part, so the tests can build an archive with no bcf.version or no topic
    /// folder.
    /// </summary>
    internal static MemoryStream Archive(bool withVersion = true, bool withMarkup = true)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed. Disposing the
        // archive is what writes its central directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Text(string name, string text) { using var s = zip.CreateEntry(name).Open(); s.Write(Encoding.UTF8.GetBytes(text)); }
            if (withVersion) Text("bcf.version", "<Version VersionId=\"2.1\"><DetailedVersion>2.1</DetailedVersion></Version>");
            if (withMarkup)
            {
                // The comment's Viewpoint Guid matches the Viewpoints entry, and the status "Open"
                // and priority "Critical" match the catalogue labels the planning test uses.
                Text($"{TopicGuid}/markup.bcf", $"""
                    <Markup>
                      <Topic Guid="{TopicGuid}" TopicType="Clash" TopicStatus="Open">
                        <Title>Gaine en conflit</Title>
                        <Priority>Critical</Priority>
                        <CreationDate>2024-03-01T10:00:00Z</CreationDate>
                        <CreationAuthor>ext@example.com</CreationAuthor>
                        <DueDate>2024-04-01</DueDate>
                        <AssignedTo>Alice Martin</AssignedTo>
                      </Topic>
                      <Comment Guid="{CommentGuid}">
                        <Date>2024-03-02T09:00:00Z</Date><Author>ext@example.com</Author><Comment>Voir la vue</Comment>
                        <Viewpoint Guid="{ViewpointGuid}" />
                      </Comment>
                      <Viewpoints Guid="{ViewpointGuid}"><Viewpoint>viewpoint.bcfv</Viewpoint><Snapshot>snapshot.png</Snapshot></Viewpoints>
                    </Markup>
                    """);
                Text($"{TopicGuid}/viewpoint.bcfv", $"""
                    <VisualizationInfo Guid="{ViewpointGuid}">
                      <Components><Selection><Component IfcGuid="2O2Fr$t4X7Zf8NOew3FLOH" /></Selection></Components>
                      <PerspectiveCamera>
                        <CameraViewPoint><X>1</X><Y>2</Y><Z>3</Z></CameraViewPoint>
                        <CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection>
                        <CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector>
                        <FieldOfView>60</FieldOfView>
                      </PerspectiveCamera>
                      <ClippingPlanes><ClippingPlane><Location><X>0</X><Y>0</Y><Z>1</Z></Location><Direction><X>0</X><Y>0</Y><Z>1</Z></Direction></ClippingPlane></ClippingPlanes>
                    </VisualizationInfo>
                    """);
                using var img = zip.CreateEntry($"{TopicGuid}/snapshot.png").Open();
                img.Write(Png);
            }
        }
        // The stream is rewound so readers start at the zip header rather than at its end.
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void ReadsTheMarkupAndVisinfoOfAWrittenArchive()
    {
        var result = BcfArchiveReader.Read(Archive());

        Assert.True(result.IsSuccess);
        var archive = result.Archive!;
        Assert.Equal("2.1", archive.Version);
        Assert.False(archive.VersionAssumed);
        var topic = Assert.Single(archive.Topics);
        Assert.Equal(TopicGuid, topic.RawGuid);
        Assert.Equal("Gaine en conflit", topic.Title);
        Assert.Equal("Critical", topic.Priority);
        Assert.Equal("Alice Martin", topic.AssignedTo);
        var comment = Assert.Single(topic.Comments);
        Assert.Equal("Voir la vue", comment.Body);
        Assert.Equal(ViewpointGuid, comment.ViewpointRawGuid);
        var viewpoint = Assert.Single(topic.Viewpoints);
        // The camera position comes from CameraViewPoint (1, 2, 3) in viewpoint.bcfv.
        Assert.Equal(new[] { 1d, 2d, 3d }, viewpoint.Camera.Position);
        Assert.Equal(60, viewpoint.Camera.FieldOfView);
        Assert.Equal("2O2Fr$t4X7Zf8NOew3FLOH", Assert.Single(viewpoint.Components.Selection).IfcGuid);
        Assert.Single(viewpoint.ClippingPlanes);
        Assert.Equal(BcfImageKind.Png, viewpoint.Image.Kind);
        // A 1×1 PNG gives 1 pixel.
        Assert.Equal(1L, viewpoint.Image.Pixels);

        // The snapshot is read when the import sends it, from the same archive stream.
        var image = BcfArchiveImages.Read(Archive(), viewpoint.Image.EntryName, 1024);
        Assert.Equal(Png, image.Bytes);
    }

    [Fact]
    public void PlansANewTopicWithItsViewpointCitedByItsComment()
    {
        var archive = BcfArchiveReader.Read(Archive()).Archive!;
        var catalogue = new ImportCatalogue
        {
            Statuses = new[] { new BcfStatusDefinition { Key = "open", Label = "Open", Color = "", Category = "open" } },
            Priorities = new[] { new BcfPriorityDefinition { Key = "critical", Label = "Critical", Color = "", Rank = 1 } },
        };
        var alice = new SqmMember { UserId = Guid.NewGuid(), DisplayName = "Alice Martin", Role = "member" };
        // A fixed clock and Guid.NewGuid as the id source are passed in; the plan's topic GUID
        // still comes from the archive.
        var plan = BcfImportPlanner.Plan(archive, new ImportSessionState(), catalogue, new[] { alice },
            ImportMapping.Propose(archive, catalogue), DateTimeOffset.Parse("2024-06-01T00:00:00Z"), Guid.NewGuid);

        Assert.True(plan.HasWork);
        var topic = Assert.Single(plan.Topics);
        Assert.Equal(PlannedAction.Create, topic.Action);
        Assert.Equal(Guid.Parse(TopicGuid), topic.Guid);
        Assert.Equal("open", topic.StatusKey);
        // The markup's AssignedTo "Alice Martin" matches the member's display name, so the plan
        // holds her UserId and no unmatched assignee is left.
        Assert.Equal(alice.UserId, topic.AssignedTo);
        var viewpoint = Assert.Single(topic.Viewpoints);
        // The comment cites the planned viewpoint's new Id, not the archive's raw GUID.
        Assert.Equal(viewpoint.Id, Assert.Single(topic.Comments).ViewpointId);
        // The one snapshot is counted as an image to send.
        Assert.Equal(1, plan.Counts.ImagesToSend);
        Assert.Empty(plan.UnmatchedAssignees);
    }

    [Theory]
    [InlineData(false, BcfReadFailureKind.NoTopics)]
    [InlineData(true, BcfReadFailureKind.NotBcf)]
    public void RefusesWhatIsNoBcf(bool notAZip, BcfReadFailureKind expected)
    {
        // A readable zip that holds only bcf.version fails as NoTopics; bytes that are not a zip
        // fail as NotBcf.
        var stream = notAZip ? new MemoryStream(Encoding.UTF8.GetBytes("not a zip at all")) : Archive(withMarkup: false);
        var result = BcfArchiveReader.Read(stream);
        Assert.False(result.IsSuccess);
        Assert.Equal(expected, result.Failure!.Kind);
    }

    [Fact]
    public void AnArchiveWithoutVersionIsReadAsTheAssumedOne()
    {
        var archive = BcfArchiveReader.Read(Archive(withVersion: false)).Archive!;
        // Without bcf.version, the reader sets VersionAssumed and reports AssumedVersion.
        Assert.True(archive.VersionAssumed);
        Assert.Equal(BcfArchiveReader.AssumedVersion, archive.Version);
    }
}
