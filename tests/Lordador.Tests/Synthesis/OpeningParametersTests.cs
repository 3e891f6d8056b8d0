/*
 * Tests reading and writing an opening's Revit parameters by name through ReservationSyncService,
 * RevitReadService and RevitContextService. The constructor builds a workshared document beside a
 * project config and a signed .opn, defines an opening family with string and length parameters,
 * places one instance on a level and fills its number, discipline, host, width and height in one
 * transaction. Each test then syncs or scans that document: parameters mapped to a reservation,
 * bottom elevation written back, deleted entries reactivated when the element is found again, an
 * edit written to a parameter, and the host wall picked by its box.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;

namespace Lordador.Tests.Synthesis
{
    /// <summary>An ELTELOR opening read and written by name through the module's own services, on a
    /// stand-in opening family that defines the parameters as the bundled families do.</summary>
    [Collection("Synthesis")]
    public class OpeningParametersTests : SynthesisModuleScope
    {
        private readonly Document _doc;
        private readonly FamilyInstance _opening;

        public OpeningParametersTests()
        {
            // A workshared central whose project config makes the Revit user the synthesis (SYN).
            var rvt = _dir.File("tour.rvt");
            File.WriteAllText(rvt, "");
            File.WriteAllText(_dir.File(".eltelor-project.json"),
                "{ \"workset_name\": \"ELTELOR_OPENINGS\", \"user_roles\": { \"jferrand\": \"SYN\" } }");
            OpnFileTests.WriteSignedOpn(_dir.File("tour.opn"));
            _doc = new Document("tour", rvt, _revit) { IsWorkshared = true, CentralPath = rvt };
            UIApplication.Current = _ui;
            _ui.Activate(_doc);

            var family = _doc.AddElement(new Family
            {
                Name = RevitParameters.Families.RectHor,
                FamilyCategory = new Category("Generic Models", BuiltInCategory.OST_GenericModel),
                InstanceParameters =
                {
                    [RevitParameters.OpeningNumber] = StorageType.String, [RevitParameters.OpeningDiscipline] = StorageType.String,
                    [RevitParameters.OpeningHost] = StorageType.String, [RevitParameters.OpeningStatus] = StorageType.String,
                    [RevitParameters.OpeningWidth] = StorageType.Double, [RevitParameters.OpeningHeight] = StorageType.Double,
                    [RevitParameters.OpeningBottomElevation] = StorageType.Double,
                },
            });
            var type = _doc.AddElement(new FamilySymbol { Name = "Standard", Family = family, Category = family.FamilyCategory });
            var level = _doc.AddElement(new Level { Name = "R+1", Elevation = 10 });
            // The point sits at Z 14 ft on a level at elevation 10 ft, so 4 ft above the level,
            // the source of the bottom elevation checked below.
            _opening = _doc.AddElement(new FamilyInstance
            {
                Symbol = type, TypeId = type.Id, Category = type.Category, LevelId = level.Id,
                Location = new LocationPoint(new XYZ(5, 0, 14)),
            });
            using var t = new Transaction(_doc, "Place opening");
            t.Start();
            _opening.LookupParameter(RevitParameters.OpeningNumber).Set("R-001");
            _opening.LookupParameter(RevitParameters.OpeningDiscipline).Set("CVC");
            _opening.LookupParameter(RevitParameters.OpeningHost).Set("Voile");
            // Lengths are set in feet: 1.0 ft and 0.5 ft come back from the sync as 30.5 and 15.2
            // cm (30.48 and 15.24 rounded).
            _opening.LookupParameter(RevitParameters.OpeningWidth).Set(1.0);
            _opening.LookupParameter(RevitParameters.OpeningHeight).Set(0.5);
            t.Commit();
        }

        [Fact]
        public void The_full_sync_reads_an_opening_by_its_parameters_and_writes_its_bottom_elevation_back()
        {
            var model = new OpeningModel();

            var added = ReservationSyncService.FullSync(_doc, model);

            var rsv = Assert.Single(added);
            Assert.Equal(("R-001", "CVC", "Voile", "R+1"), (rsv.Number, rsv.Lot, rsv.HostType, rsv.Level));
            Assert.Equal((30.5, 15.2), (rsv.WidthCm, rsv.HeightCm));
            // 4 ft above the level (1.2192 m) less half the 15.2 cm height.
            Assert.Equal(1.1432, rsv.AiSolM);
            // The parameter holds feet, so it is converted with 0.3048 and compared in metres to
            // four decimals: 1.2192 - 0.076 = 1.1432.
            Assert.Equal(1.1432, _opening.LookupParameter(RevitParameters.OpeningBottomElevation).AsDouble() * 0.3048, 4);
        }

        [Fact]
        public void An_opening_marked_deleted_that_is_back_in_the_model_is_active_again_after_a_full_sync()
        {
            var model = new OpeningModel();
            var rsv = Assert.Single(ReservationSyncService.FullSync(_doc, model));
            // Marks the reservation deleted on the SYN side while its element stays in the
            // document.
            rsv.SetSynStatus("deleted");

            // The element is still found by this second full sync, which clears the deleted flag
            // and sets the coordination status back to active.
            ReservationSyncService.FullSync(_doc, model);

            Assert.False(rsv.SynDeleted);
            Assert.Equal("active", rsv.CoordStatus);
        }

        [Fact]
        public void An_opening_deleted_then_restored_by_undo_is_active_again()
        {
            var model = new OpeningModel();
            var rsv = Assert.Single(ReservationSyncService.FullSync(_doc, model));
            // The element id goes in the last list, which this test uses as the deletion event.
            ReservationSyncService.ApplyDelta(model, new(), new(), new() { rsv.RevitElementId });

            // A fresh scan goes in the first list as the element reappears after undo; the
            // existing reservation object has to be reused rather than a second one added.
            ReservationSyncService.ApplyDelta(model, RevitReadService.ScanDocument(_doc), new(), new());

            Assert.Same(rsv, Assert.Single(model.Reservations));
            Assert.False(rsv.SynDeleted);
            Assert.Equal("active", rsv.CoordStatus);
        }

        [Fact]
        public void An_edit_in_the_cockpit_is_written_to_the_opening_parameter()
        {
            var rsv = RevitReadService.ScanDocument(_doc).Single();

            // Writes to the opening behind the scanned reservation; a new scan then reads the
            // number back from the parameter.
            RevitContextService.WriteParameter(rsv, RevitParameters.OpeningNumber, "R-002");

            Assert.Equal("R-002", RevitReadService.ScanDocument(_doc).Single().Number);
        }

        [Fact]
        public void The_synchronize_scan_names_the_host_wall_whose_box_holds_the_opening()
        {
            // This wall's box spans Y 10 to 10.3, away from the opening at Y 0, so it must not be
            // chosen.
            _doc.AddElement(new Element
            {
                Name = "Voile BA 18 - V13", Category = new Category("Walls", BuiltInCategory.OST_Walls),
                Extent = new BoundingBoxXYZ { Min = new XYZ(0, 10, 10), Max = new XYZ(20, 10.3, 20) },
            });
            // This box spans X 0 to 20, Y -0.33 to 0.33 and Z 10 to 20, which holds the opening
            // point (5, 0, 14).
            _doc.AddElement(new Element
            {
                Name = "Voile BA 20 - V12", Category = new Category("Walls", BuiltInCategory.OST_Walls),
                Extent = new BoundingBoxXYZ { Min = new XYZ(0, -0.33, 10), Max = new XYZ(20, 0.33, 20) },
            });

            var rsv = RevitReadService.ScanDocument(_doc, resolveHostNames: true).Single();

            Assert.Equal("Voile BA 20 - V12", rsv.HostName);
        }
    }
}
