using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;

namespace Lordador.Tests.Synthesis
{
    /// <summary>The module's Revit document events, raised by the stand-in host on a workshared model.</summary>
    [Collection("Synthesis")]
    public class DocumentEventsTests : SynthesisModuleScope
    {
        /// <summary>A workshared central with its project config (the Revit user's role) and its .opn.</summary>
        private Document OpenCentral(string role)
        {
            var rvt = _dir.File("tour.rvt");
            File.WriteAllText(rvt, "");
            File.WriteAllText(_dir.File(".eltelor-project.json"),
                "{ \"workset_name\": \"ELTELOR_OPENINGS\", \"user_roles\": { \"jferrand\": \"" + role + "\" } }");
            OpnFileTests.WriteSignedOpn(_dir.File("tour.opn"));
            var doc = new Document("tour", rvt, _revit) { IsWorkshared = true, CentralPath = rvt };
            // Opening through the application raises the document events the module hooked in
            // Initialize.
            _revit.OpenDocument(doc);
            return doc;
        }

        [Fact]
        public void Opening_a_local_project_loads_its_opn_and_prepares_the_reservation_workset()
        {
            var doc = OpenCentral("SYN");

            Assert.Equal(_dir.File("tour.opn"), OpnService.CurrentPath);
            Assert.Equal("Tour A", SessionContext.CurrentProject?.Name);
            Assert.True(PermissionServiceFacade.Instance.CanWriteOpn());
            Assert.Contains(doc.Worksets, w => w.Name == "ELTELOR_OPENINGS");
        }

        [Theory]
        [InlineData("SYN", "SYN", true)]
        [InlineData("STR", "STR", false)]
        [InlineData("STR", "CVC", true)]
        // No membership (a local project whose .opn names no one): the role in the project file decides.
        [InlineData("STR", null, false)]
        [InlineData("BE", null, true)]
        public void Sync_with_central_is_cancelled_unless_the_user_writes_the_opn_or_is_a_BE(string configRole, string membershipRole, bool synced)
        {
            var doc = OpenCentral(configRole);
            // A membership applied after opening outweighs the config role: with STR in the
            // config, a CVC membership syncs while STR alone is cancelled.
            if (membershipRole != null)
                SessionContext.ApplyProjectMembership(new UserProfile { Id = "u1", Name = "J F", Role = membershipRole, Lot = membershipRole });

            Assert.Equal(synced, _revit.SynchronizeWithCentral(doc));
        }
    }
}
