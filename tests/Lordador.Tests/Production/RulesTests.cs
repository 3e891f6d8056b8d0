/*
 * Tests rules of the production module, each fed plain values. It covers how a BCF topic row picks
 * its card image and how status keys map through their categories, and that a probe with no
 * session leads to the showcase. It covers viewpoint geometry: section boxes rebuilt from clipping
 * planes, camera axes, IFC GUIDs, frame conversion, the extras column codec and blob keys. It also
 * covers check-in schema parsing and the local shot store. SignedOut answers every member of
 * ISupabaseAuthService through DispatchProxy with completed tasks and default values, so the probe
 * finds no user and no stored session.
 */
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Access;
using Production.Services.Data.CheckInAttachments;
using Production.Services.Data.CheckInAttachments.Local;
using Production.Services.Data.CheckInSchema;
using Production.Services.Data.Viewpoints;

namespace Lordador.Tests.Production;

public class RowCodecTests
{
    [Fact]
    public void ATopicRowTakesItsCardImageFromTheViewpointNoCommentCites()
    {
        // Only cited is named by a comment, even though it sorts first; plate carries both a
        // snapshot key and a thumbnail key.
        Guid cited = Guid.NewGuid(), plate = Guid.NewGuid();
        var row = JObject.Parse($$"""
            {"id":"{{Guid.NewGuid()}}","guid":"{{Guid.NewGuid()}}","title":"T","ref_no":7,
             "sqm_bcf_viewpoint":[
               {"id":"{{cited}}","guid":"{{cited}}","snapshot_key":"bcf/cited.png","sort_order":0},
               {"id":"{{plate}}","guid":"{{plate}}","snapshot_key":"bcf/plate.png","thumb_key":"bcf/plate-thumb.png","sort_order":1}],
             "sqm_bcf_comment":[{"viewpoint_id":"{{cited}}"}]}
            """);

        var topic = BcfRowCodec.ReadTopic(row);

        // The card uses the viewpoint no comment cites: its snapshot_key becomes ThumbnailKey and
        // its thumb_key becomes ThumbnailSourceKey.
        Assert.Equal("bcf/plate.png", topic.ThumbnailKey);
        Assert.Equal("bcf/plate-thumb.png", topic.ThumbnailSourceKey);
    }

    [Theory]
    [InlineData("review", BcfTopicStatus.InProgress)]
    [InlineData("unknown", null)]
    public void StatusKeysMapThroughTheirCategory(string key, BcfTopicStatus? expected)
    {
        // Each definition names a category. review sits in in_progress, so it maps to InProgress,
        // while a key with no definition maps to null.
        var defs = new[]
        {
            new BcfStatusDefinition { Key = "open", Label = "", Color = "", Category = "open" },
            new BcfStatusDefinition { Key = "review", Label = "", Color = "", Category = "in_progress" },
        };
        Assert.Equal(expected, BcfStatusMapping.FromKey(key, defs));
        // The reverse mapping is checked only for matched statuses: InProgress has one definition
        // here, so it comes back as review.
        if (expected is { } s) Assert.Equal(key, BcfStatusMapping.ToKey(s, defs));
    }
}

public class AccessRulesTests
{
    [Fact]
    public async Task ASignedOutUserIsSentToTheShowcase()
    {
        // The REST client and the probe share the signed-out auth, and the access memory starts
        // empty.
        var probe = new global::Production.Services.Data.Supabase.SupabaseProductionAccessProbe(
            new global::Production.Services.Data.Supabase.SqmRestClient(SignedOut.Create(), "http://127.0.0.1:9", "key"),
            SignedOut.Create(), new ProductionAccessMemory());
        var kind = await probe.CheckAsync(CancellationToken.None);
        Assert.True(ProductionAccessRules.ShowsShowcase(kind));
    }
}

/// <summary>An auth service with nobody signed in and no stored session.</summary>
public class SignedOut : System.Reflection.DispatchProxy
{
    public static Lordador.Auth.Supabase.ISupabaseAuthService Create() =>
        Create<Lordador.Auth.Supabase.ISupabaseAuthService, SignedOut>();

    /// <summary>
    /// Builds each answer from the return type alone. A plain Task completes at once, and
    /// Task&lt;T&gt; completes with the default of T. Other value types give their default, and
    /// void or reference types give null. A Task&lt;bool&gt; member, for example, yields a
    /// completed false.
    /// </summary>
    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
    {
        var type = method!.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        // T is known only at run time, so Task.FromResult is closed over it by reflection and
        // invoked with that default value.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, new[] { type.GetGenericArguments()[0].IsValueType ? Activator.CreateInstance(type.GetGenericArguments()[0]) : null });
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

public class ViewpointGeometryTests
{
    [Fact]
    public void ASectionBoxRoundTripsThroughItsClippingPlanes()
    {
        // An axis-aligned box with an identity transform, running from (-1, 0, 2) to (3, 5, 4).
        var box = new SectionBoxExtent
        {
            Min = new[] { -1d, 0, 2 }, Max = new[] { 3d, 5, 4 },
            Transform = new SectionBoxTransform { Origin = new[] { 0d, 0, 0 }, BasisX = new[] { 1d, 0, 0 }, BasisY = new[] { 0d, 1, 0 }, BasisZ = new[] { 0d, 0, 1 } },
        };

        // The box becomes its planes and is rebuilt from them with no extent provider, because the
        // planes alone close it.
        var outcome = ClippingBoxReplay.Resolve(ClippingPlanes.FromSectionBox(box), null, out var back);

        Assert.Equal(ClippingBoxOutcome.Built, outcome);
        // Compared with a 1e-9 tolerance, since the rebuild goes through floating arithmetic.
        Assert.Equal(box.Min, back!.Min, new DoublePrecision());
        Assert.Equal(box.Max, back.Max, new DoublePrecision());
        // One plane is a box only with an extent to close it; a slanted pair is no box at all.
        var one = new[] { new ClippingPlane { Location = new[] { 0d, 0, 1 }, Direction = new[] { 0d, 0, 1 } } };
        // A single plane, with a provider that returns null, leaves nothing to close the other
        // sides.
        Assert.Equal(ClippingBoxOutcome.NoExtent, ClippingBoxReplay.Resolve(one, () => null, out _));
        var slanted = new[] { one[0], new ClippingPlane { Location = new[] { 0d, 0, 0 }, Direction = new[] { 1d, 0, 1 } } };
        // The second plane faces (1, 0, 1), off every axis, so the planes form no box even with an
        // extent available.
        Assert.Equal(ClippingBoxOutcome.NotABox, ClippingBoxReplay.Resolve(slanted, () => box, out _));
    }

    [Fact]
    public void AFarOutPlaneIsClosedByTheModelExtent()
    {
        // A cut in projected coordinates (Lambert-93 northing), millions of metres from the origin.
        var plane = new[] { new ClippingPlane { Location = new[] { 655_000d, 6_865_000, 50 }, Direction = new[] { 0d, -1, 0 } } };
        var model = new SectionBoxExtent { Min = new[] { 650_000d, 6_860_000, 0 }, Max = new[] { 660_000d, 6_870_000, 100 } };

        // The plane faces -Y at northing 6,865,000. The rebuilt box runs from the plane to the
        // model's maximum Y of 6,870,000, as the next line checks.
        Assert.Equal(ClippingBoxOutcome.Built, ClippingBoxReplay.Resolve(plane, () => model, out var box));
        Assert.Equal(new[] { 6_865_000d, 6_870_000 }, new[] { box!.Min[1], box.Max[1] });
    }

    [Fact]
    public void TheCameraRightAxisIsForwardCrossUpAndTheZoomCornersStayOpposite()
    {
        // Looking down with north up, right is east.
        Assert.Equal(new[] { 1d, 0, 0 }, ViewportGeometry.Right(new[] { 0d, 0, -1 }, new[] { 0d, 1, 0 }));
        // A rotated plan where neither diagonal is ordered on every axis: the corners still span
        // the full rectangle across the view (2 wide, 4 high).
        double[] up = { -0.6, 0.8, 0 };
        // Right is forward × up = (0, 0, -1) × (-0.6, 0.8, 0) = (0.8, 0.6, 0). The 1 and 2 yield a
        // rectangle 2 wide along right and 4 high along up.
        ViewportGeometry.RectangleCorners(new[] { 0d, 0, 0 }, new[] { 0d, 0, -1 }, up, 1, 2, out var min, out var max);
        double[] d = { max[0] - min[0], max[1] - min[1], max[2] - min[2] };
        // Projecting the corner diagonal onto right (0.8, 0.6) must give the width 2, and onto up
        // the height 4, whatever order the corners take on each world axis.
        Assert.Equal(2, Math.Abs(d[0] * 0.8 + d[1] * 0.6), 9);
        Assert.Equal(4, Math.Abs(d[0] * up[0] + d[1] * up[1]), 9);
    }

    /// <summary>
    /// The expected texts are compared whole, so any change in alphabet or character order fails.
    /// </summary>
    [Theory]
    [InlineData("ffffffff-ffff-ffff-ffff-ffffffffffff", "3$$$$$$$$$$$$$$$$$$$$$")]
    [InlineData("00000000-0000-0000-0000-000000000041", "0000000000000000000011")]
    public void IfcGuidIsTheCompressedGlobalId(string guid, string expected) =>
        Assert.Equal(expected, IfcGuid.FromGuid(Guid.Parse(guid)));

    [Theory]
    [InlineData(null, false, ExchangeFrameKind.ProjectBase, true)]   // another tool's viewpoint: the document's frame
    [InlineData("shared", false, ExchangeFrameKind.Internal, true)]  // the frame the record names
    [InlineData(null, true, ExchangeFrameKind.Shared, true)]         // an imported record
    [InlineData("internal", false, ExchangeFrameKind.Shared, false)] // already Revit's own frame
    public void ReplayConvertsFromTheRecordedFrame(string? frame, bool imported, ExchangeFrameKind document, bool converts)
    {
        // Null extras stand for a viewpoint carrying no frame and no import mark; Imported stays
        // null rather than false when unset.
        var extras = frame == null && !imported ? null : new ViewpointExtras { Version = 2, Frame = frame, Imported = imported ? true : null };
        var decision = ReplayFrameRules.Decide(extras, document);
        Assert.Equal(converts, decision.Convert);
    }

    [Fact]
    public void ExtrasRoundTripThroughTheColumnCodec()
    {
        var box = new SectionBoxExtent
        {
            Min = new[] { 0d, 0, 0 }, Max = new[] { 1d, 2, 3 },
            Transform = new SectionBoxTransform { Origin = new[] { 0d, 0, 0 }, BasisX = new[] { 1d, 0, 0 }, BasisY = new[] { 0d, 1, 0 }, BasisZ = new[] { 0d, 0, 1 } },
        };
        // Written with a shared frame, a 3D view origin and the identity box from above, then read
        // back.
        var json = ViewpointExtrasCodec.Serialize(new ViewpointExtras
        {
            Version = 2, Frame = "shared",
            Origin = new ViewOrigin { ViewKind = "3d", ViewUniqueId = "uid-1", ViewName = "{3D}" },
            SectionBox = box,
        });

        // The box is written under the section_box name.
        Assert.Contains("\"section_box\"", json);
        var back = ViewpointExtrasCodec.Deserialize(json);
        Assert.Equal("uid-1", back.Origin!.ViewUniqueId);
        Assert.Equal(new[] { 1d, 2, 3 }, back.SectionBox!.Max);
        // An unknown source view kind is refused with ViewpointDataException rather than read as
        // empty.
        Assert.Throws<ViewpointDataException>(() => ViewpointExtrasCodec.Deserialize("{\"revit\":{\"version\":2,\"source_view\":{\"kind\":\"hologram\",\"id\":\"x\"}}}"));
    }

    [Fact]
    public void CloudKeysCarryTheirViewpointAndRevision()
    {
        Guid o = Guid.NewGuid(), t = Guid.NewGuid(), v = Guid.NewGuid();
        // Keys follow bcf/org/topic/viewpoint/word.rN.png. The .r2 suffix gives revision 2, and
        // the part before it gives the artefact word snapshot.
        var key = $"bcf/{o}/{t}/{v}/snapshot.r2.png";
        Assert.True(R2BlobKeys.Matches(key, o, t, v));
        Assert.Equal("snapshot", R2BlobKeys.ArtefactWordOf(key));
        Assert.Equal(2, R2BlobKeys.RevisionOf(key));
        // extras.json, keyed through SnapshotKeys, belongs to the local store, while snapshot.png
        // belongs to the cloud.
        Assert.Equal(ViewpointBlobHome.Local, CompositeViewpointBlobStore.HomeOfKey(SnapshotKeys.For(o, t, v, "extras.json")!));
        Assert.Equal(ViewpointBlobHome.Cloud, CompositeViewpointBlobStore.HomeOfArtefact("snapshot.png"));
    }

    private sealed class DoublePrecision : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;
        /// <summary>
        /// A constant hash leaves the decision to Equals and its 1e-9 tolerance; close values could
        /// otherwise hash apart.
        /// </summary>
        public int GetHashCode(double obj) => 0;
    }
}

public class CheckInRulesTests
{
    /// <summary>
    /// Three fields with orders 30, 50 and 60. They are a system number field with range settings,
    /// an image field capped at 4, and a field of the unrecognised type geo.
    /// </summary>
    private const string Schema = """
        {"schema_id":"00000000-0000-0000-0000-0000000000aa","version":3,"resolved_from":"tenant","fields":[
          {"key":"hours","type":"number","system":true,"label_key":"Pointage_Hours","required":true,"width":"half","order":30,"settings":{"min":0.25,"max":24,"step":0.25,"unit":"h"}},
          {"key":"f_shots","type":"image","required":true,"width":"half","order":50,"settings":{"max":4}},
          {"key":"f_gps","type":"geo","order":60}]}
        """;

    [Fact]
    public void ASchemaReadsInOrderWithItsUnknownTypeKept()
    {
        var schema = FormSchemaParser.Parse(Schema);

        Assert.Equal(3, schema.Version);
        Assert.Equal(new[] { "hours", "f_shots", "f_gps" }, schema.Fields.Select(f => f.Key));
        Assert.Equal(24d, ((NumberFieldSettings)schema.Fields[0].Settings).Max);
        Assert.Equal(FieldWidth.Half, schema.Fields[0].Width);
        Assert.Equal(FieldWidth.Full, schema.Fields[1].Width);          // an image strip takes the row
        // An unknown type stays in the schema as Unknown, with its original text in RawType,
        // rather than being dropped.
        Assert.Equal(FieldType.Unknown, schema.Fields[2].Type);
        Assert.Equal("geo", schema.Fields[2].RawType);
        Assert.True(SystemFieldKeys.IsReserved("hours"));
    }

    /// <summary>
    /// The three cases are a duplicate key, an image field whose settings lack max, and a schema
    /// with no schema_id.
    /// </summary>
    [Theory]
    [InlineData("""{"schema_id":"00000000-0000-0000-0000-0000000000aa","version":1,"fields":[{"key":"a","type":"text"},{"key":"a","type":"text"}]}""")]
    [InlineData("""{"schema_id":"00000000-0000-0000-0000-0000000000aa","version":1,"fields":[{"key":"s","type":"image","settings":{}}]}""")]
    [InlineData("""{"version":1,"fields":[]}""")]
    public void AStructuralFaultIsRefused(string json) =>
        Assert.Throws<FormSchemaException>(() => FormSchemaParser.Parse(json));

    [Fact]
    public async Task ShotsLiveUnderTheirDraftUntilTheDraftIsSwept()
    {
        // A fresh folder per run; the finally block removes it even when an assertion fails.
        var root = Path.Combine(Path.GetTempPath(), "prod-checkin-" + Guid.NewGuid().ToString("N"));
        var store = new LocalCheckInBlobStore(root);
        Guid org = Guid.NewGuid(), draft = Guid.NewGuid();
        try
        {
            var put = await store.PutShotAsync(org, draft, "f_shots", Guid.NewGuid(), new byte[] { 1, 2, 3 }, CancellationToken.None);

            Assert.True(put.IsSuccess);
            // The key ties the shot to its org and draft, and to no other draft.
            Assert.True(CheckInBlobKeys.BelongsToDraft(put.Key, org, draft));
            Assert.False(CheckInBlobKeys.BelongsToDraft(put.Key, org, Guid.NewGuid()));
            Assert.Equal(new byte[] { 1, 2, 3 }, await store.ReadAsync(put.Key!, CancellationToken.None));
            // A field key containing a path step is refused rather than written.
            Assert.False((await store.PutShotAsync(org, draft, "../x", Guid.NewGuid(), new byte[] { 1 }, CancellationToken.None)).IsSuccess);

            await store.DeleteDraftAsync(org, draft, CancellationToken.None);
            // Once the draft is swept, its shot reads as null rather than throwing.
            Assert.Null(await store.ReadAsync(put.Key!, CancellationToken.None));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
