/*
 * Starts LordadorModule on an in-memory Revit application, checks the ribbon buttons it adds with
 * their command and availability classes, then raises a document change on an active document and
 * shuts the module down; beyond the button checks, the test passes as long as nothing throws.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using SynthesisCockpit;

namespace Lordador.Tests.Synthesis
{
    [Collection("Synthesis")]
    public class ModuleStartTests
    {
        [Fact]
        public void Module_starts_adds_its_button_and_takes_Revit_events_without_WPF()
        {
            var revit = new Application();
            var ui = new UIApplication(revit);
            var app = new UIControlledApplication(ui);
            // The tab is created before the module runs; CreateRibbon receives its name and the
            // panel is later found by that tab name.
            app.CreateRibbonTab("Lordador");
            var module = new LordadorModule();

            module.Initialize(app);
            module.CreateRibbon(app, "Lordador");

            var buttons = app.RibbonPanels.Single(p => p.TabName == "Lordador").GetItems().OfType<PushButton>().ToList();
            // The order is part of the check, since the buttons are then read by position, index 0
            // and index 2.
            Assert.Equal(new[] { "OpenPanel", "InitializeProject", "MigrateLegacyReservations" }, buttons.Select(b => b.Name));
            Assert.Equal(typeof(SynthesisCockpit.Commands.MigrateLegacyReservationsCommand).FullName, buttons[2].ClassName);
            var button = buttons[0];
            Assert.Equal(typeof(SynthesisCockpit.Commands.OpenPanelCommand).FullName, button.ClassName);
            Assert.Equal(typeof(SynthesisCockpit.Commands.OpenPanelCommandAvailability).FullName, button.AvailabilityClassName);

            // The host's own document work raises these; the module's handlers must not throw into it.
            var doc = new Document("plain", "", revit);
            revit.OpenDocument(doc);
            ui.Activate(doc);
            revit.RaiseDocumentChanged(new DocumentChangedEventArgs(doc, new List<ElementId> { new ElementId(5L) }, new List<ElementId>(), new List<ElementId>()));
            module.Shutdown(app);
        }
    }
}
