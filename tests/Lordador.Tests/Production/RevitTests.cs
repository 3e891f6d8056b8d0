/*
 * Runs the production module against Revit objects built directly in the test. The first test sets
 * up the shared auth and a logger, starts the module and builds its ribbon. It then checks the one
 * panel and its two buttons, command availability, and how RevitHostContext follows the active
 * document, before shutting the module down. The second test queues work on a
 * ProductionEventHandler and runs it by raising the ExternalEvent created from that handler,
 * setting UIApplication.Current before each raise. It first captures a perspective 3D view, then
 * replays that capture after the view has been turned away.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.Auth.Supabase;
using Production.Models;
using Production.Services.Revit;

namespace Lordador.Tests.Production;

/// <summary>The module's start on a stand-in Revit, and a viewpoint through the bridge's external event.</summary>
public class RevitTests
{
    [Fact]
    public void TheModuleStartsAndGivesOnePanelWithItsTwoButtons()
    {
        // The session file name carries a new GUID, so each run points the auth at a file that no
        // earlier run wrote.
        SharedAuth.Initialize(new SupabaseAuthOptions
        {
            Url = "http://127.0.0.1:9",
            PublishableKey = "test",
            SessionFilePath = Path.Combine(Path.GetTempPath(), "prod-auth-" + Guid.NewGuid().ToString("N") + ".bin"),
        });
        var ui = new UIApplication(new Application { VersionNumber = "2026", VersionName = "Autodesk Revit 2026" });
        var app = new UIControlledApplication(ui);
        app.CreateRibbonTab("Lordador");
        // A logger of the suite's is kept, so the module writes no log file here.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration().CreateLogger();
        var module = new global::Production.LordadorModule();

        module.Initialize(app);
        // Initialize runs before CreateRibbon, and the panel is expected on the tab created just
        // above.
        module.CreateRibbon(app, "Lordador");

        var panel = Assert.Single(app.RibbonPanels);
        Assert.Equal("Lordador", panel.TabName);
        var buttons = panel.GetItems().Cast<PushButton>().ToList();
        Assert.Equal(new[] { "Production.Commands.BcfCommand", "Production.Commands.PointageCommand" }, buttons.Select(b => b.ClassName));
        // RevitHostContext reports the VersionNumber given to the Application that this
        // UIApplication was built from.
        Assert.Equal("2026", RevitHostContext.VersionNumber);

        // Both commands are offered with no document open.
        var availability = new global::Production.Commands.ProductionCommandAvailability();
        Assert.True(availability.IsCommandAvailable(ui, new CategorySet()));

        // The host context follows the active document.
        ui.Activate(new Document("Tower.rvt"));
        Assert.True(RevitHostContext.HasActiveDocument);
        Assert.Equal("Tower.rvt", RevitHostContext.ActiveDocumentName);

        module.Shutdown(app);
    }

    [Fact]
    public void AViewpointCapturedFromA3DViewReplaysThroughTheExternalEvent()
    {
        var ui = new UIApplication(new Application());
        var doc = new Document("Capture.rvt");
        var view = doc.AddElement(new View3D { Name = "{3D}", IsPerspective = true });
        // The eye is at (10, 20, 30), with up along Z, looking along Y. The camera direction
        // checked below is this forward vector.
        view.SetOrientation(new ViewOrientation3D(new XYZ(10, 20, 30), XYZ.BasisZ, XYZ.BasisY));
        doc.ActiveView = view;
        ui.Activate(doc);

        var handler = new ProductionEventHandler();
        using var externalEvent = ExternalEvent.Create(handler);
        CaptureResult? captured = null;
        // Enqueue only queues the capture. It runs when the event is raised, and captured is
        // assigned from inside the handler.
        handler.Enqueue(a => captured = ViewpointCaptureEngine.Capture(a));
        UIApplication.Current = ui;
        externalEvent.Raise();

        Assert.NotNull(captured?.Value);
        var camera = captured!.Value!.Camera!;
        Assert.Equal(new[] { 0d, 1, 0 }, camera.Direction);
        Assert.Equal("{3D}", captured.Value.Extras!.Origin!.ViewName);

        // Turn the view away, then replay the capture.
        view.SetOrientation(new ViewOrientation3D(new XYZ(0, 0, 0), XYZ.BasisZ, XYZ.BasisX));
        var viewpoint = new BcfViewpoint { Id = Guid.NewGuid(), Guid = Guid.NewGuid(), Camera = camera };
        ShowResult? shown = null;
        // alignCamera asks the replay to move the camera; CameraApplied below confirms that it
        // did.
        handler.Enqueue(a => shown = ViewpointReplayEngine.Replay(a, viewpoint, captured.Value.Extras!, alignCamera: true));
        UIApplication.Current = ui;
        externalEvent.Raise();

        Assert.True(shown!.IsSuccess, shown.FailureKey);
        Assert.True(shown.CameraApplied);
        var eye = view.GetOrientation().EyePosition;
        // Rounding to six places absorbs floating error. The eye must be back at the captured (10,
        // 20, 30), not at the origin it was turned to.
        Assert.Equal((10d, 20d, 30d), (Math.Round(eye.X, 6), Math.Round(eye.Y, 6), Math.Round(eye.Z, 6)));
    }
}
