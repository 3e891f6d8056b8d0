/*
 * Checks how the static RoleResolver and PermissionService derive the user's role and lot, from
 * either a CloudSession or a local SessionContext. It also checks how ModelRowRules plans download
 * and link actions over model rows. Both sessions are static state, so the class belongs to the
 * Synthesis collection, which xUnit does not run in parallel, and Dispose clears both after each
 * test. Published builds a row with a single latest version and a local copy that is Known when a
 * version number is given and Absent otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;

namespace Lordador.Tests.Synthesis
{
    [Collection("Synthesis")]
    public class RolesAndPlanningTests : IDisposable
    {
        public void Dispose()
        {
            // Both are cleared because a test may fill either one, and a leftover session would
            // carry its role into the next test.
            CloudSession.Clear();
            SessionContext.ClearAll();
        }

        [Theory]
        [InlineData("syn", null, ProjectRole.SYN)]
        [InlineData("str", null, ProjectRole.STR)]
        [InlineData("be", "CVC", ProjectRole.BE)]
        public void Cloud_membership_decides_the_role_and_lot(string role, string? lot, ProjectRole expected)
        {
            // Lower-case role codes resolve to the upper-case enum members, and the lot is
            // returned as given, null included.
            CloudSession.Set("p1", role, lot);

            Assert.Equal(expected, RoleResolver.Resolve());
            Assert.Equal(lot, RoleResolver.ResolveLot());
            // The clock settings are the project lead's (SYN) alone.
            Assert.Equal(expected == ProjectRole.SYN, PermissionService.CanConfigSettings());
        }

        [Fact]
        public void Local_membership_reaches_the_permission_profile_in_its_vocabulary()
        {
            // The user starts with role "UNKNOWN", which the membership applied next replaces.
            SessionContext.InitializeUser(new SynthesisCockpit.Models.Auth.DalrebexUser { Id = "u1", DisplayName = "Claire Dumont", Role = "UNKNOWN", Token = "t", TokenExpiry = DateTime.UtcNow.AddDays(1) });

            SessionContext.ApplyProjectMembership(new UserProfile { Id = "u1", Name = "Claire Dumont", Role = "PLB", Lot = "PLB" });

            // Membership role "PLB" reaches the permission profile as "CET" and resolves to
            // ProjectRole.BE, while the lot stays "PLB".
            Assert.Equal("CET", PermissionService.CurrentUser.Role);
            Assert.Equal("PLB", RoleResolver.ResolveLot());
            Assert.Equal(ProjectRole.BE, RoleResolver.Resolve());
            // The id comes from the user initialised above, not from the membership.
            Assert.Equal("u1", RoleResolver.CurrentUserId());

            // A second membership with no lot replaces the first, and SYN then grants
            // CanSynSetStatus.
            SessionContext.ApplyProjectMembership(new UserProfile { Id = "u1", Name = "Claire Dumont", Role = "SYN" });
            Assert.Equal(ProjectRole.SYN, RoleResolver.Resolve());
            Assert.True(PermissionService.CanSynSetStatus());
        }

        private static ModelRow Published(string id, int latest, int? local, LinkState link = LinkState.NotLinked) => new ModelRow
        {
            Kind = ModelRowKind.Published,
            Model = new LotModel { Id = id, Name = id, Versions = new List<LotModelVersion> { new LotModelVersion { Id = id + "v", VersionNo = latest } } },
            Local = local.HasValue ? LocalCopyState.Known : LocalCopyState.Absent,
            LocalVersionNo = local,
            Link = link,
        };

        [Fact]
        public void Download_plan_keeps_stale_rows_and_names_why_the_others_are_skipped()
        {
            // The local copy is at version 2 and the latest is 3, so this row is stale.
            var stale = Published("a", 3, 2);
            var current = Published("b", 2, 2);
            // An untracked row has no published model, so Download skips it as not published.
            var untracked = new ModelRow { Kind = ModelRowKind.Untracked, LinkPath = "x.rvt" };
            var all = new[] { stale, current, untracked };

            var plan = ModelRowRules.Plan(ModelAction.Download, all, all, new ModelActionContext { FolderUsable = true });

            // Only the stale row is eligible, and each other row appears in Skipped with its
            // reason.
            Assert.Equal(new[] { stale }, plan.Eligible);
            Assert.Contains((current, ModelRowRules.SkipUpToDate), plan.Skipped);
            Assert.Contains((untracked, ModelRowRules.SkipNotPublished), plan.Skipped);
        }

        /// <summary>
        /// Each failing case turns off exactly one condition and gets its own reason. Only the last
        /// case, with all four met, returns null.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, false, ModelRowRules.SkipFolder)]
        [InlineData(true, false, true, false, ModelRowRules.SkipNoDocument)]
        [InlineData(true, true, false, false, ModelRowRules.SkipLinksUnknown)]
        [InlineData(true, true, true, true, ModelRowRules.SkipBlocked)]
        [InlineData(true, true, true, false, null)]
        public void Link_needs_folder_document_known_links_and_no_write_lock(bool folder, bool doc, bool links, bool blocked, string? reason)
        {
            // Local and latest versions are equal here, yet Link still passes in the last case, so
            // version state does not block Link.
            var row = Published("a", 2, 2);
            var ctx = new ModelActionContext { FolderUsable = folder, HasDocument = doc, LinksKnown = links, WritesBlocked = blocked };

            Assert.Equal(reason, ModelRowRules.SkipReason(ModelAction.Link, row, new[] { row }, ctx));
        }
    }
}
