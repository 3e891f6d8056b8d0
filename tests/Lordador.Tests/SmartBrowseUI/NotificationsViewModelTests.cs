/*
 * Tests CloudNotificationsViewModel, built from delegates that fetch the feed, mark it seen and
 * open a row, plus a scope string. The first test walks one session: a badge load, a panel toggle
 * that fetches again and marks seen, a row open that closes the panel, then a reset. The second
 * checks that a fetch finishing after Reset is dropped and that a throwing fetch leaves the badge
 * at zero.
 */
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace Lordador.Tests.SmartBrowseUI;

/// <summary>The bell: badge from the fetched feed, panel opening marks seen, rows navigate, reset forgets.</summary>
public class NotificationsViewModelTests
{
    /// <summary>
    /// Three rows, one of them scoped to "manufacturer"; under the "community" scope used below two
    /// rows remain, while both counts come from the server's own fields.
    /// </summary>
    private static CloudNotificationFeed Feed() => new()
    {
        TotalUnreadCount = 5,
        CreatorFamilyCount = 2,
        Events =
        {
            new CloudNotification { Kind = CloudNotification.KindCommentReply, FamilyId = "f1" },
            new CloudNotification { Kind = CloudNotification.KindCommentReply, FamilyId = "f2", FamilyScope = "manufacturer" },
            new CloudNotification { Kind = CloudNotification.KindCreatorNewFamily, FamilyId = "f3" },
        },
    };

    [Fact]
    public async Task Opening_the_panel_fetches_marks_seen_and_a_row_navigates()
    {
        int loads = 0, seen = 0;
        CloudNotification? opened = null;
        int applied = 0;
        var vm = new CloudNotificationsViewModel(
            () => { loads++; return Task.FromResult(Feed()); },
            () => { seen++; return Task.CompletedTask; },
            n => opened = n,
            "community");
        vm.FeedApplied += () => applied++;

        await vm.LoadBadgeAsync();
        Assert.Equal(5, vm.UnreadCount);                 // the server's total, not a recount of the rows
        Assert.Equal(2, vm.Items.Count);                 // the manufacturer reply belongs to the other window
        Assert.Equal(2, vm.CreatorFamiliesCount);
        Assert.Equal(1, applied);

        await vm.ToggleCommand.ExecuteAsync(null);
        Assert.True(vm.IsPanelOpen);
        // The toggle made the second fetch, after the badge load, and the only mark-seen call.
        Assert.Equal((2, 1), (loads, seen));
        Assert.Equal(0, vm.UnreadCount);                 // seen: the badge clears, the rows stay

        vm.OpenCommand.Execute(vm.Items[0]);
        Assert.False(vm.IsPanelOpen);
        Assert.Equal("f1", opened!.FamilyId);

        vm.Reset();
        Assert.Empty(vm.Items);
        Assert.Equal(0, vm.CreatorFamiliesCount);
    }

    [Fact]
    public async Task A_feed_arriving_after_reset_is_dropped_and_a_failure_leaves_the_bell_empty()
    {
        // The fetch finishes only when the test sets this result, so Reset runs while the load is
        // still awaiting it.
        var gate = new TaskCompletionSource<CloudNotificationFeed>();
        var vm = new CloudNotificationsViewModel(() => gate.Task, null, null, "community");

        var pending = vm.LoadBadgeAsync();
        vm.Reset();
        gate.SetResult(Feed());
        await pending;
        Assert.Empty(vm.Items);

        // The delegate throws before returning any task, yet LoadBadgeAsync still completes
        // without throwing.
        var failing = new CloudNotificationsViewModel(() => throw new HttpRequestException("down"), null, null, "community");
        await failing.LoadBadgeAsync();
        Assert.Equal(0, failing.UnreadCount);
        Assert.False(failing.IsLoading);
    }
}
