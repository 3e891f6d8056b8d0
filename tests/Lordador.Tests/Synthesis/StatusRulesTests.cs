/*
 * Tests how CloudStatusRules.Derive turns the BE and SYN statuses and a backed flag into a cloud
 * badge, and how StatusTransitionService reacts to a geometry change in Revit depending on the BE
 * status.
 */
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud.Logic;
using SynthesisCockpit.Services.Status;

namespace Lordador.Tests.Synthesis
{
    [Collection("Synthesis")]
    public class StatusRulesTests
    {
        [Theory]
        [InlineData(BeStatus.Active, SynStatus.Pending, false, "unsent")]
        [InlineData(BeStatus.Deleted, SynStatus.Approved, true, "deleted")]
        [InlineData(BeStatus.New, SynStatus.Rejected, true, "refused")]
        [InlineData(BeStatus.New, SynStatus.Approved, true, "validated")]
        [InlineData(BeStatus.New, SynStatus.Pending, true, "new")]
        [InlineData(BeStatus.Modified, SynStatus.Revision, true, "modified")]
        [InlineData(BeStatus.Active, SynStatus.Pending, true, "active")]
        public void Cloud_badge_follows_deletion_then_verdict_then_phase(BeStatus be, SynStatus syn, bool backed, string expected)
            => Assert.Equal(expected, CloudStatusRules.Derive(be, syn, backed));

        [Fact]
        public void Revit_geometry_change_reopens_a_validated_reservation_and_logs_it()
        {
            // All three statuses approved make the entry locked before the change.
            var rsv = new ReservationEntry { Uid = "rsv_1", Status = new TriStatus { Be = BeStatus.Active, Syn = SynStatus.Approved, Str = StrStatus.Approved } };
            Assert.True(rsv.IsLocked);

            new StatusTransitionService().OnNativeGeometricChange(rsv);

            Assert.Equal(BeStatus.Modified, rsv.Status.Be);
            Assert.Equal(SynStatus.Pending, rsv.Status.Syn);
            Assert.Equal(StrStatus.Pending, rsv.Status.Str);
            Assert.False(rsv.IsLocked);
            var log = Assert.Single(rsv.ChangeLog);
            Assert.Equal("STATUS", log.Parameter);
            Assert.NotNull(rsv.ModifiedAt);
        }

        [Theory]
        [InlineData(BeStatus.Deleted)]
        [InlineData(BeStatus.New)]
        public void Geometry_change_leaves_new_and_deleted_reservations_alone(BeStatus be)
        {
            // Only an Active BE is shown reopening; New and Deleted entries keep their statuses
            // and log nothing, even when approved.
            var rsv = new ReservationEntry { Uid = "rsv_2", Status = new TriStatus { Be = be, Syn = SynStatus.Approved } };

            new StatusTransitionService().OnNativeGeometricChange(rsv);

            Assert.Equal(be, rsv.Status.Be);
            Assert.Equal(SynStatus.Approved, rsv.Status.Syn);
            Assert.Empty(rsv.ChangeLog);
        }
    }
}
