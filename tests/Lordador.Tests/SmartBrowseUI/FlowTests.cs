/*
 * Drives the decision helpers behind the community pages with hand-built inputs.
 * ContributionClassifier and CancelSubmissionWording read a contribution's status and submissions,
 * and CommunityPublishFlow turns an upload outcome into a next step. OrgShowcaseRouting and
 * ShowcaseCarousel decide what the Organisation entry shows. The last test runs CommunityUploader
 * against a gateway that only records calls, using a manifest saved by UploadManifestStore in a
 * temporary folder. It checks the order of the presign, put, confirm, remove and submit calls, and
 * that a changed local file stops the run before anything is sent.
 */
using Lordador.Licensing.Core;
using Newtonsoft.Json.Linq;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.Logic.Showcase;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>The classifiers and decisions behind Manage, the publish upload and the Organisation door.</summary>
public class FlowTests
{
    /// <summary>
    /// Shorthand for a submission with only its id, kind and status set.
    /// </summary>
    private static CommunitySubmission Sub(string id, string kind, string status) =>
        new() { Id = id, Kind = kind, Status = status };

    [Fact]
    public void Refused_update_under_a_live_parent_acts_on_the_published_state()
    {
        // The family itself is approved; its update s2 was rejected while the initial submission
        // s1 stayed approved.
        var rejected = Sub("s2", "update", "rejected");
        var c = new CommunityContribution { Id = "f1", Status = "approved", Submissions = new[] { rejected, Sub("s1", "initial", "approved") } };

        // An empty set means no refusal reason has been opened yet.
        var view = ContributionClassifier.Classify(c, new HashSet<string>());

        // Primary shows the rejected update, while UnderlyingState still reports the live,
        // published family.
        Assert.Equal(ContributionState.UpdateRejected, view.Primary);
        Assert.Equal(ContributionState.Published, view.UnderlyingState);
        Assert.True(view.IsToDo);
        // Once its reason was opened the refusal leaves To do.
        Assert.False(ContributionClassifier.Classify(c, new HashSet<string> { "s2" }).IsToDo);

        // Setting WithdrawnAt makes UnderlyingState Withdrawn even though Status is still
        // approved.
        c.WithdrawnAt = DateTime.UtcNow;
        Assert.Equal(ContributionState.Withdrawn, ContributionClassifier.Classify(c, null).UnderlyingState);
    }

    [Theory]
    [InlineData("uploading", "initial", null, ContributionState.UploadInterrupted)]
    [InlineData("pending", "initial", null, ContributionState.InitialPending)]
    [InlineData("pending", "update", null, ContributionState.UpdatePending)]
    public void Primary_state_follows_the_active_submission_first(string? activeStatus, string? activeKind, string? status, ContributionState expected)
    {
        // Without an active submission the family status would apply, defaulting to approved;
        // every row here sets one, so the active submission decides.
        var c = new CommunityContribution { Id = "f", Status = status ?? "approved" };
        if (activeStatus != null)
        {
            c.ActiveSubmission = Sub("a", activeKind!, activeStatus);
            c.Submissions = new[] { c.ActiveSubmission };
        }
        Assert.Equal(expected, ContributionClassifier.Classify(c, null).Primary);
    }

    [Theory]
    [InlineData(true, false, ResumeCheck.Ok, null, null, UploadNextStep.Success)]
    [InlineData(false, true, ResumeCheck.FileChanged, null, null, UploadNextStep.Paused)]
    [InlineData(false, false, ResumeCheck.FileChanged, null, null, UploadNextStep.CancelAndRestart)]
    [InlineData(false, false, ResumeCheck.Ok, "file_too_large", "a.rfa", UploadNextStep.ReplaceFile)]
    [InlineData(false, false, ResumeCheck.Ok, "file_too_large", null, UploadNextStep.CancelAndRestart)]
    [InlineData(false, false, ResumeCheck.Ok, "submission_not_found", null, UploadNextStep.Gone)]
    [InlineData(false, false, ResumeCheck.Ok, "teapot", null, UploadNextStep.Retry)]
    public void Upload_outcome_decides_the_next_step(bool submitted, bool cancelled, ResumeCheck check, string? code, string? file, UploadNextStep expected)
    {
        // The error carries HTTP 400 with the code also placed as the JSON error field; the
        // classifier's choice depends on that code.
        var outcome = new UploadOutcome
        {
            Submitted = submitted,
            Cancelled = cancelled,
            LocalFileCheck = check,
            FailedFileName = file,
            Error = code is null ? null : new CommunityApiException(400, code, new JObject { ["error"] = code }),
        };
        // Row by row: Submitted wins; Cancelled with a changed file gives Paused; a changed file
        // alone means restart; file_too_large gives ReplaceFile only when a failing file name is
        // known; submission_not_found is Gone; any other code, such as teapot, is retried.
        Assert.Equal(expected, CommunityPublishFlow.Classify(outcome));
    }

    [Fact]
    public void Cancel_wording_keeps_the_live_version_for_an_update_and_deletes_a_first_submission()
    {
        // The update has an approved initial submission behind it, so cancelling keeps the live
        // version; the first submission has nothing else, so cancelling deletes the family.
        var update = new CommunityContribution { Status = "approved", ActiveSubmission = Sub("u", "update", "pending") };
        update.Submissions = new[] { update.ActiveSubmission, Sub("i", "initial", "approved") };
        var first = new CommunityContribution { Status = "pending", ActiveSubmission = Sub("i", "initial", "pending") };
        first.Submissions = new[] { first.ActiveSubmission };

        Assert.Equal(CancelSubmissionOutcome.KeepsLiveVersion, CancelSubmissionWording.Resolve(update));
        Assert.Equal(CancelSubmissionOutcome.DeletesFamily, CancelSubmissionWording.Resolve(first));
    }

    [Fact]
    public void Cancel_wording_warns_of_deletion_for_an_update_with_no_surviving_submission()
    {
        // With no other submission behind it, even an update on an approved family is worded as
        // deleting it.
        var update = new CommunityContribution { Status = "approved", ActiveSubmission = Sub("u", "update", "pending") };
        update.Submissions = new[] { update.ActiveSubmission };

        Assert.Equal(CancelSubmissionOutcome.DeletesFamily, CancelSubmissionWording.Resolve(update));
    }

    [Theory]
    [InlineData(false, true, false, OrgEntitlementVerdict.Granted, OrgEntryAction.OpenWindow, null)]
    [InlineData(false, false, false, OrgEntitlementVerdict.Granted, OrgEntryAction.SignInThenOpen, null)]
    [InlineData(true, true, true, OrgEntitlementVerdict.Granted, OrgEntryAction.ShowSuspendedNotice, null)]
    [InlineData(true, false, false, OrgEntitlementVerdict.NoSeat, OrgEntryAction.ShowShowcase, OrgShowcaseState.NotSignedIn)]
    [InlineData(true, true, false, OrgEntitlementVerdict.NoSeat, OrgEntryAction.ShowShowcase, OrgShowcaseState.NoSeat)]
    [InlineData(true, true, false, OrgEntitlementVerdict.Unverified, OrgEntryAction.ShowShowcase, OrgShowcaseState.Unverified)]
    public void Organisation_door_routes_by_lock_suspension_and_verdict(bool locked, bool signedIn, bool suspended,
        OrgEntitlementVerdict verdict, OrgEntryAction action, OrgShowcaseState? state)
    {
        // Reading the rows: unlocked opens the window directly, or after sign-in when signed out;
        // locked and suspended shows the notice; other locked rows show the showcase, in
        // NotSignedIn when signed out, else NoSeat or Unverified after the verdict.
        var d = OrgShowcaseRouting.Decide(locked, signedIn, suspended, verdict);
        Assert.Equal(action, d.Action);
        // Rows that route elsewhere give no state, so State is checked only when one is expected.
        if (state.HasValue) Assert.Equal(state.Value, d.State);
    }

    [Fact]
    public void Showcase_carousel_advances_after_the_hold_and_wraps()
    {
        // Three slides with a 5-second hold, starting on the last slide, index 2.
        var c = new ShowcaseCarousel(3, TimeSpan.FromSeconds(5)) { AutoAdvance = true };
        c.Start(2);
        // Four seconds is below the hold, so the slide does not advance.
        Assert.False(c.Advance(TimeSpan.FromSeconds(4)));
        // Two more seconds makes 6, past the hold, and the index wraps from 2 to 0.
        Assert.True(c.Advance(TimeSpan.FromSeconds(2)));
        Assert.Equal(0, c.Current);
        c.Paused = true;
        // While paused, even 10 seconds does not advance.
        Assert.False(c.Advance(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Gateway that logs every call as a short string and answers from memory. Presign returns
    /// "new-" plus the file name as the id, and confirming the id "stale" fails with file_missing.
    /// </summary>
    private sealed class RecordingGateway : ICommunityUploadGateway
    {
        public List<string> Calls { get; } = new();
        public Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct)
        {
            Calls.Add("presign " + file.FileName);
            return Task.FromResult(new PresignedFile { FileId = "new-" + file.FileName, Url = "https://storage.invalid/" + file.FileName });
        }
        public Task PutAsync(string url, string localPath, string contentType, IProgress<long> bytesSent, CancellationToken ct)
        {
            Calls.Add("put " + Path.GetFileName(localPath));
            return Task.CompletedTask;
        }
        public Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct)
        {
            Calls.Add("confirm " + fileId);
            // An id left by an interrupted run whose bytes never landed.
            if (fileId == "stale") throw new CommunityApiException(409, "file_missing", new JObject { ["error"] = "file_missing" });
            return Task.CompletedTask;
        }
        public Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct)
        {
            Calls.Add("remove " + fileId);
            return Task.CompletedTask;
        }
        public Task SubmitAsync(string submissionId, CancellationToken ct)
        {
            Calls.Add("submit " + submissionId);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Upload_sends_each_open_file_then_submits_and_a_changed_file_stops_it()
    {
        var dir = Directory.CreateTempSubdirectory("sbui-upload").FullName;
        try
        {
            string rfa = Path.Combine(dir, "a.rfa"), png = Path.Combine(dir, "b.png");
            File.WriteAllBytes(rfa, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(png, new byte[] { 4 });
            // Manifests are kept under a manifests folder inside the temporary directory, which
            // the finally block removes.
            var store = new UploadManifestStore(Path.Combine(dir, "manifests"));
            // Capture records each local file as it is now, and the later change check compares
            // against that.
            var m = new UploadManifest
            {
                SubmissionId = "s1", OwnerUserId = "u1",
                Files =
                {
                    ManifestFile.Capture(rfa, new UploadFileSpec { Kind = "rfa", FileName = "a.rfa", DeclaredBytes = 3 }),
                    ManifestFile.Capture(png, new UploadFileSpec { Kind = "image", FileName = "b.png", DeclaredBytes = 1 }),
                },
            };
            // The image already has a file id from an earlier run, and it is the id the gateway
            // refuses to confirm.
            m.Files[1].FileId = "stale";
            store.Save(m);
            var gateway = new RecordingGateway();

            // A manifest owned by u1 cannot be resumed under another user id.
            Assert.Equal(ResumeCheck.OtherAccount, CommunityUploader.CanResume(m, "someone-else"));
            var done = await new CommunityUploader(gateway, store).RunAsync(m, null, CancellationToken.None);

            Assert.True(done.Submitted);
            // For a file that already has an id the uploader confirms first; when that fails with
            // file_missing it removes the id and uploads afresh, so b.png goes confirm, remove,
            // presign, put, confirm. Submit comes only after both files.
            Assert.Equal(new[]
            {
                "presign a.rfa", "put a.rfa", "confirm new-a.rfa",
                "confirm stale", "remove stale", "presign b.png", "put b.png", "confirm new-b.png",
                "submit s1",
            }, gateway.Calls);
            Assert.Null(store.TryLoad("s1"));      // the manifest goes once submitted

            // This manifest captures the file before it is edited, so the appended text makes the
            // file differ from what Capture recorded.
            var again = new UploadManifest { SubmissionId = "s2", OwnerUserId = "u1", Files = { ManifestFile.Capture(rfa, new UploadFileSpec { FileName = "a.rfa" }) } };
            File.AppendAllText(rfa, "edited");
            gateway.Calls.Clear();
            var stopped = await new CommunityUploader(gateway, store).RunAsync(again, null, CancellationToken.None);

            Assert.Equal((ResumeCheck.FileChanged, "a.rfa"), (stopped.LocalFileCheck, stopped.FailedFileName));
            Assert.Empty(gateway.Calls);             // nothing is sent once a file changed
        }
        finally { Directory.Delete(dir, true); }
    }
}
