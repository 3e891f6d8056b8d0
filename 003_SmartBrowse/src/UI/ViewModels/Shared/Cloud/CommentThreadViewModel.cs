using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Dialog;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// Shared 5-star rating + rating histogram + comments list + composer.
/// Embedded in the detail panel of the Browse and SmartChart views.
/// </summary>
/// <remarks>
/// The optimistic helpful toggle reverts if the HTTP call fails.
/// </remarks>
public sealed partial class CommentThreadViewModel : ObservableObject
{
    /// <summary>
    /// Rating shown before any rating exists — a dash, never 0.0 (a real
    /// first rating of 1 star also yields 1.0, so average is not a
    /// no-ratings sentinel).
    /// </summary>
    private const string NoRating = "–";

    private readonly IFamilyDetailClient _detail;
    private readonly IFamilySocialClient _social;
    private readonly CloudImageLoader _images;

    /// <summary>
    /// Guards every async detail call. A response may complete after the
    /// panel has switched to another family, so its family id is captured
    /// when the request starts and compared before results touch state.
    /// </summary>
    private readonly LatestRequestGate _familyGate = new();

    /// <summary>
    /// Separate from <see cref="_familyGate"/>: multiple comment-page fetches
    /// may be in flight while the family id stays the same.
    /// </summary>
    private readonly LatestRequestGate _pageGate = new();
    private readonly List<CloudComment> _roots = [];

    /// <summary>Authors of loaded comments, accumulated across loads.</summary>
    private readonly Dictionary<string, ActorInfo> _actors = new(StringComparer.Ordinal);
    private readonly List<CloudComment> _localPosts = [];
    private readonly HashSet<string> _localDeletions = new(StringComparer.Ordinal);

    /// <summary>Latest server answer per toggled comment, for re-applying over a reload.</summary>
    private readonly Dictionary<string, HelpfulState> _helpfulDone = new(StringComparer.Ordinal);
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    private string _familyId = string.Empty;
    private int _familyGen;
    private string _nextCursor = string.Empty;

    /// <summary>
    /// Completion marks — stamped by the helpful toggle so <see cref="Load"/>
    /// can tell a user action that landed after its request began.
    /// </summary>
    public CompletionMarks Marks { get; set; } = new();

    public CommentThreadViewModel(IFamilyDetailClient detail, IFamilySocialClient social, CloudImageLoader images)
    {
        _detail = detail ?? throw new ArgumentNullException(nameof(detail));
        _social = social ?? throw new ArgumentNullException(nameof(social));
        _images = images ?? throw new ArgumentNullException(nameof(images));
        // Rows run 5 down to 1 so the five-star bar is shown first.
        for (var s = 5; s >= 1; s--)
            Histogram.Add(new HistogramRowViewModel(s));
        // Starts a generation so IsCurrentFamily has a value to compare against before any family
        // is chosen.
        _familyGate.Begin(out _familyGen);
    }

    public string FamilyId => _familyId;

    /// <summary>Supplies the running year for "mark as tested on". Injected by the owner.</summary>
    public Func<string>? RunningYear { get; set; }

    /// <summary>Owner-supplied handler for 1-5 star ratings.</summary>
    public Func<int, Task>? RateRequested { get; set; }

    /// <summary>Owner hook for count deltas from local post/delete flows.</summary>
    public event Action<int>? CountDelta;

    #region Rating

    [ObservableProperty] private int _myStars;

    [ObservableProperty] private string _averageText = NoRating;
    [ObservableProperty] private string _ratingsCountText = string.Empty;

    public ObservableCollection<HistogramRowViewModel> Histogram { get; } = [];

    #endregion Rating

    #region Comments

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CommentsCountText))]
    private int _totalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasMore;

    [ObservableProperty] private bool _isLoadingMore;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PostCommand))]
    private bool _isPosting;

    public ObservableCollection<CommentViewModel> Comments { get; } = [];

    public string CommentsCountText => CloudText.LF("Cloud_CommentsCount", TotalCount);

    /// <summary>
    /// Off while the year token is empty — the app couldn't report a running year.
    /// </summary>
    public bool CanMarkTested => Year().Length > 0;

    public string ComposerTestedLabel => CloudText.LF("Cloud_TestedIn", Year());

    #region Composer

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PostCommand))]
    private string _composerText = string.Empty;

    [ObservableProperty] private bool _composerTested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReplyTarget))]
    [NotifyPropertyChangedFor(nameof(ReplyingToText))]
    private CommentViewModel? _replyTarget;

    public bool HasReplyTarget => ReplyTarget is not null;

    public string ReplyingToText =>
        ReplyTarget is not null
            ? CloudText.LF("Cloud_ReplyingTo", ReplyTarget.AuthorName)
            : string.Empty;

    #endregion Composer

    #endregion Comments

    #region State

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool IsEmpty => _roots.Count == 0 && !HasMore;

    #endregion State

    #region Public surface — main window binds to these

    /// <summary>
    /// Switches to a family, clearing the previous one's comments, rating and
    /// pagination cursor. Does nothing further — call <see cref="Load"/> to fill it.
    /// </summary>
    public void Prepare(string familyId, int totalCount)
    {
        familyId ??= string.Empty;
        // Selecting the same family again keeps its loaded comments, local writes and composer
        // text; only the count is refreshed.
        if (!string.Equals(familyId, _familyId, StringComparison.Ordinal))
        {
            SwitchFamily(familyId);
            ResetRating();
            Rebuild();
        }
        TotalCount = totalCount;
    }

    /// <summary>
    /// Installs a response for its family.
    /// </summary>
    /// <param name="familyId">Family the response belongs to.</param>
    /// <param name="page">Comment page; null empties the list while keeping the family.</param>
    /// <param name="histogram">Rating histogram, five buckets.</param>
    /// <param name="average">Average stars.</param>
    /// <param name="ratingCount">Number of ratings.</param>
    /// <param name="myStars">This user's rating, 0 when unrated.</param>
    /// <param name="totalCount">Reported total, corrected by reconciliation below.</param>
    /// <param name="requestStamp">Snapshot taken when this load's request began.</param>
    public void Load(string familyId, CommentPage? page, int[] histogram, double average, int ratingCount, int myStars, int totalCount, int requestStamp = -1)
    {
        familyId ??= string.Empty;
        if (!string.Equals(familyId, _familyId, StringComparison.Ordinal))
            SwitchFamily(familyId);
        else
        {
            // Same family reloading: any page fetch still in flight belongs to the list being
            // replaced, so its result must be dropped and the loading flag released here, since
            // that fetch will not clear it.
            _pageGate.Invalidate();
            IsLoadingMore = false;
        }

        // The reload replaces the list outright; actors, local writes and helpful results are
        // kept, as they still apply to this family.
        _roots.Clear();
        if (page is not null)
        {
            foreach (var a in page.Actors)
                _actors[a.Key] = a.Value;

            _roots.AddRange(page.Items.Where(c => c is not null));
            _nextCursor = page.NextCursor ?? string.Empty;
            HasMore = page.HasMore;
        }
        else
        {
            _nextCursor = string.Empty;
            HasMore = false;
        }

        // Writes that landed while this fetch was in flight: the server response
        // was taken before them, so it can contradict them.
        var gained = 0;

        // Own posts made since the family was selected are merged back in, because a response
        // taken before the post would otherwise drop them. Only a post that actually lands as a
        // root or reply adds to the count.
        foreach (var p in _localPosts)
        {
            if (CommentTree.FindRoot(_roots, p.Id) is null)
            {
                CommentTree.InsertNew(_roots, p);
                if (CommentTree.FindRoot(_roots, p.Id) is not null)
                    gained++;
            }
        }

        // A local deletion counts against the total only when the fresh data still shows the
        // comment undeleted; a response that already reflects it changes nothing.
        foreach (var id in _localDeletions)
        {
            var comment = FindIn(_roots, id);
            if (comment is not null && !comment.Deleted)
            {
                CommentTree.ApplyDeletion(_roots, id);
                gained--;
            }
        }

        foreach (var d in _helpfulDone)
        {
            // Re-applied only when the toggle landed after this response's
            // request began; otherwise the response already reflects it.
            if (!Marks.ChangedSince($"helpful:{d.Key}", requestStamp))
                continue;

            var comment = FindIn(_roots, d.Key);
            if (comment is not null)
            {
                comment.IFoundHelpful = d.Value.Helpful;
                comment.HelpfulCount = Math.Max(0, d.Value.HelpfulCount);
            }
        }

        // The reported total is corrected by the local writes it could not see, and never shown
        // below zero. A reported 12 with one local post missing from it shows 13.
        TotalCount = Math.Max(0, totalCount + gained);
        if (gained != 0)
            CountDelta?.Invoke(gained);

        UpdateRating(histogram, average, ratingCount, myStars);
        Rebuild();
        OnPropertyChanged(nameof(CanMarkTested));
        OnPropertyChanged(nameof(ComposerTestedLabel));

        // There is nothing to render, but the server still has more — pull the
        // next page so the list does not look empty while non-empty data exists.
        if (_roots.Count == 0 && HasMore && _familyId.Length > 0)
            LoadMoreCommand.Execute(null);
    }

    /// <summary>Resets to a family-less empty state.</summary>
    public void Clear()
    {
        SwitchFamily(string.Empty);
        _nextCursor = string.Empty;
        HasMore = false;
        TotalCount = 0;
        ResetRating();
        Rebuild();
    }

    /// <summary>Updates the histogram + average + count display.</summary>
    public void UpdateRating(int[] histogram, double average, int ratingCount, int myStars)
    {
        var buckets = histogram ?? new int[5];
        // Bars scale against the largest bucket, floored at 1 so an all-zero histogram never
        // divides by zero. Buckets 0 4 10 2 1 give a max of 10, so the 5-star row (index 4) is
        // drawn at one tenth.
        var maxV = buckets.Length == 0 ? 1 : Math.Max(1, buckets.Max());
        foreach (var row in Histogram)
            row.Set(row.Stars - 1 < buckets.Length ? buckets[row.Stars - 1] : 0, maxV);

        AverageText = ratingCount > 0 ? average.ToString("0.0", CultureInfo.InvariantCulture) : NoRating;
        // The localized count text is set even when there are no ratings, so the line reads as
        // zero ratings while the average shows the dash.
        RatingsCountText = CloudText.LF("Cloud_RatingsCount", ratingCount);
        MyStars = myStars;
    }

    /// <summary>
    /// Wipes the rating display — no ratings at all, not a zero rating.
    /// </summary>
    private void ResetRating() => UpdateRating(new int[5], 0.0, 0, 0);

    #endregion Public surface

    #region State helpers

    /// <summary>
    /// Starts a new family generation and drops the previous family's
    /// pagination, local writes and composer state. Stamped family work then
    /// compares against the newer generation.
    /// </summary>
    /// <param name="familyId">New current family, or empty for none.</param>
    private void SwitchFamily(string familyId)
    {
        // Taking a new generation first makes every in-flight post, toggle, delete and avatar load
        // from the old family see itself as superseded.
        _familyGate.Begin(out _familyGen);
        _pageGate.Invalidate();
        _familyId = familyId;
        _roots.Clear();
        _actors.Clear();
        _localPosts.Clear();
        _localDeletions.Clear();
        _helpfulDone.Clear();
        _busy.Clear();
        _nextCursor = string.Empty;
        HasMore = false;
        IsLoadingMore = false;
        IsPosting = false;
        ReplyTarget = null;
        ComposerText = string.Empty;
        ComposerTested = false;
        ErrorText = string.Empty;
        OnPropertyChanged(nameof(CanMarkTested));
        OnPropertyChanged(nameof(ComposerTestedLabel));
    }

    /// <summary>True while the user-visible family is still the one a task started under.</summary>
    private bool IsCurrentFamily(int familyGen) => _familyGate.IsCurrent(familyGen);

    #endregion State helpers

    #region Commands

    [RelayCommand]
    private async Task LoadMore()
    {
        // One page fetch at a time, and never without a family, since the cursor belongs to the
        // current family.
        if (!HasMore || IsLoadingMore || _familyId.Length == 0) return;
        // Family id and generation are captured before awaiting; the page and family generations
        // together decide whether the result still applies.
        var familyGen = _familyGen;
        var familyId = _familyId;
        var ct = _pageGate.Begin(out var pageGen);
        bool Stale() => !_pageGate.IsCurrent(pageGen) || !IsCurrentFamily(familyGen);

        IsLoadingMore = true;
        ErrorText = string.Empty;
        try
        {
            var result = await CommentPaging.FetchNextAsync(
                cursor => _detail.GetCommentsAsync(familyId, cursor, ct),
                _nextCursor,
                Stale);
            // Results are dropped if a reload or family switch happened during the await, so a
            // stale page never appends to a newer list.
            if (result.Superseded || Stale()) return;

            foreach (var a in result.Actors)
                _actors[a.Key] = a.Value;

            // Existing root ids seed the set so duplicates across pages and within this page are
            // both skipped.
            var known = new HashSet<string>(_roots.Select(c => c.Id), StringComparer.Ordinal);
            var appended = false;
            foreach (var c in result.Items)
            {
                // Server paging should not repeat ids, but if a remote write
                // races the cursor the same root can surface on two pages.
                if (c is null || !known.Add(c.Id)) continue;
                _roots.Add(c);
                appended = true;
            }

            _nextCursor = result.NextCursor ?? string.Empty;
            HasMore = result.HasMore;
            if (result.CursorStalled)
                Log.Warning("Comments: server cursor did not advance for {Family} - paging ended", familyId);
            // Cancellation is not shown as an error because it only means a newer request or a
            // family switch took over.
            if (!result.Ok && result.ErrorCode != "cancelled")
                ErrorText = CloudText.ErrorMessage(result.ErrorCode);
            if (appended)
                Rebuild();
            else
                OnPropertyChanged(nameof(IsEmpty));
        }
        catch (OperationCanceledException ex)
        {
            // The page generation advanced — a family switch or a newer request.
            Log.Debug(ex, "Comments: load more cancelled for {Family}", familyId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: load more failed for {Family}", familyId);
            if (!Stale()) ErrorText = CloudText.ErrorMessage("network");
        }
        finally { if (!Stale()) IsLoadingMore = false; }
    }

    [RelayCommand]
    private void Reply(CommentViewModel? comment)
    {
        if (comment is null || !comment.CanReply) return;
        ReplyTarget = comment;
    }

    [RelayCommand]
    private void CancelReply() => ReplyTarget = null;

    /// <summary>
    /// Length is checked after trimming, so whitespace-only text never posts and the 2000 limit
    /// counts trimmed characters.
    /// </summary>
    private bool CanPost()
    {
        var text = (ComposerText ?? string.Empty).Trim();
        return !IsPosting
            && text.Length > 0
            && text.Length <= 2000
            && _familyId.Length > 0;
    }

    [RelayCommand(CanExecute = nameof(CanPost))]
    private async Task Post()
    {
        if (!CanPost()) return;
        var familyGen = _familyGen;
        var familyId = _familyId;
        var body = (ComposerText ?? string.Empty).Trim();
        // Body, parent and tested year are captured before the await so edits made while posting
        // do not change what is sent.
        var parentId = ReplyTarget?.Id;
        // The year is sent only when the user ticked the box and a year is available; otherwise
        // null.
        var tested = ComposerTested && CanMarkTested ? Year() : null;

        IsPosting = true;
        ErrorText = string.Empty;
        try
        {
            var result = await _social.PostCommentAsync(familyId, body, parentId, tested);
            if (!IsCurrentFamily(familyGen)) return;
            if (!result.Ok || result.Value?.Comment is null)
            {
                ErrorText = CloudText.ErrorMessage(result.Ok ? "bad_response" : result.ErrorCode);
                // Clear reply only when the server says the parent is gone.
                // Transient failures keep reply mode so the user can retry.
                if (!result.Ok && result.ErrorCode == "parent_not_found"
                    && ReplyTarget is not null
                    && string.Equals(ReplyTarget.Id, parentId, StringComparison.Ordinal))
                    ReplyTarget = null;
                return;
            }

            // Merge names the server resolved for this post, more current
            // than what the earlier load resolved.
            foreach (var a in result.Value.Actors)
                _actors[a.Key] = a.Value;

            var post = result.Value.Comment;
            // Marked as the user's own so the row offers own-comment actions without a reload.
            post.IsMine = true;
            // Insert only when not already present, so the view never shows a double.
            if (CommentTree.FindRoot(_roots, post.Id) is null)
            {
                CommentTree.InsertNew(_roots, post);
                _localPosts.Add(post);
                CountDelta?.Invoke(1);
            }
            // The composer is cleared only if the user has not typed something new while the post
            // was in flight.
            if (string.Equals((ComposerText ?? string.Empty).Trim(), body, StringComparison.Ordinal))
            {
                ComposerText = string.Empty;
                ComposerTested = false;
            }
            // Reply mode ends only if it still targets the parent just replied to; a target picked
            // meanwhile is kept.
            if (ReplyTarget is not null && string.Equals(ReplyTarget.Id, parentId, StringComparison.Ordinal))
                ReplyTarget = null;
            Rebuild();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: post failed for {Family}", familyId);
            if (IsCurrentFamily(familyGen)) ErrorText = CloudText.ErrorMessage("network");
        }
        finally { if (IsCurrentFamily(familyGen)) IsPosting = false; }
    }

    [RelayCommand]
    private async Task ToggleHelpful(CommentViewModel? comment)
    {
        // A comment already waiting on a call is ignored, so two toggles cannot race each other or
        // the revert.
        if (comment is null || !comment.CanHelpful || _busy.Contains(comment.Id)) return;
        var familyGen = _familyGen;
        var id = comment.Id;
        var before = new ToggleSnapshot(comment.IFoundHelpful, comment.HelpfulCount);
        var optimistic = SocialToggle.Flip(before);
        // The flipped state shows at once; the server answer then replaces it, or the snapshot
        // restores it on failure.
        ApplyHelpful(id, optimistic.On, optimistic.Count);
        SetBusy(id, true);
        try
        {
            var result = await _social.ToggleHelpfulAsync(id);
            if (!IsCurrentFamily(familyGen)) return;
            if (result.Ok)
            {
                ApplyHelpful(id, result.Value.Helpful, result.Value.HelpfulCount);
                // The server answer is kept and time-marked so a reload whose request began
                // earlier can re-apply it.
                _helpfulDone[id] = result.Value;
                Marks.Mark($"helpful:{id}");
            }
            else
            {
                ApplyHelpful(id, before.On, before.Count);
                ErrorText = CloudText.ErrorMessage(result.ErrorCode);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: helpful failed for {Comment}", id);
            if (IsCurrentFamily(familyGen))
            {
                ApplyHelpful(id, before.On, before.Count);
                ErrorText = CloudText.ErrorMessage("network");
            }
        }
        finally { if (IsCurrentFamily(familyGen)) SetBusy(id, false); }
    }

    [RelayCommand]
    private async Task Delete(CommentViewModel? comment)
    {
        if (comment is null || !comment.CanDelete || _busy.Contains(comment.Id)) return;
        // Without a dialog service there is no way to confirm, so nothing is attempted.
        var familyGen = _familyGen;
        var id = comment.Id;
        try
        {
            var dialogs = Dialogs;
            if (dialogs is null)
            {
                Log.Warning("Comments: no dialog service — delete of {Comment} not attempted", id);
                ErrorText = CloudText.ErrorMessage(string.Empty);
                return;
            }
            if (!dialogs.ShowConfirm(CloudText.L("Cloud_DeleteConfirmTitle"), CloudText.L("Cloud_DeleteConfirmBody")))
                return;
            // The confirm dialog blocks, so the family may have changed before it returns; nothing
            // is sent for a comment no longer shown.
            if (!IsCurrentFamily(familyGen)) return;

            SetBusy(id, true);
            ErrorText = string.Empty;
            var result = await _social.DeleteCommentAsync(id);
            if (!IsCurrentFamily(familyGen)) return;
            // comment_not_found means the server already removed it (or
            // a concurrent delete won). The desired post-state is that the
            // local row disappears too — treating it as a failure leaves a
            // phantom row the server will never heal, and every re-tap
            // errors again. Treat it like a success for local reconciliation.
            if (!result.Ok && result.ErrorCode != "comment_not_found")
            {
                ErrorText = CloudText.ErrorMessage(result.ErrorCode);
                return;
            }

            CommentTree.ApplyDeletion(_roots, id);
            // A deleted own post must not be re-inserted by the next reload, and the deletion is
            // remembered so a stale reload cannot bring it back.
            _localPosts.RemoveAll(c => c.Id == id);
            _localDeletions.Add(id);
            // Replying to a comment that is now gone would only fail on the server with
            // parent_not_found.
            if (ReplyTarget is not null && ReplyTarget.Id == id)
                ReplyTarget = null;
            Rebuild();
            CountDelta?.Invoke(-1);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: delete failed for {Comment}", id);
            if (IsCurrentFamily(familyGen)) ErrorText = CloudText.ErrorMessage("network");
        }
        finally { if (IsCurrentFamily(familyGen)) SetBusy(id, false); }
    }

    [RelayCommand]
    private async Task Report(CommentViewModel? comment)
    {
        if (comment is null || !comment.CanReport || _busy.Contains(comment.Id)) return;
        // Same availability gate as Delete — see there.
        var familyGen = _familyGen;
        var id = comment.Id;
        try
        {
            var dialogs = Dialogs;
            if (dialogs is null)
            {
                Log.Warning("Comments: no dialog service — report of {Comment} not attempted", id);
                ErrorText = CloudText.ErrorMessage(string.Empty);
                return;
            }
            if (!dialogs.ShowConfirm(CloudText.L("Cloud_ReportCommentTitle"), CloudText.L("Cloud_ReportCommentBody")))
                return;
            if (!IsCurrentFamily(familyGen)) return;

            SetBusy(id, true);
            ErrorText = string.Empty;
            var result = await _social.ReportCommentAsync(id, string.Empty);
            // Failure text is shown only if the family is still current; the success dialog is
            // shown either way, as the report went through.
            if (!result.Ok)
            {
                if (IsCurrentFamily(familyGen)) ErrorText = CloudText.ErrorMessage(result.ErrorCode);
                return;
            }
            dialogs.ShowInfo(CloudText.L("Cloud_ReportCommentTitle"), CloudText.L("Cloud_ReportCommentSent"));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: report failed for {Comment}", id);
            if (IsCurrentFamily(familyGen)) ErrorText = CloudText.ErrorMessage("network");
        }
        finally { if (IsCurrentFamily(familyGen)) SetBusy(id, false); }
    }

    [RelayCommand]
    private async Task Rate(string? starsParam)
    {
        // Without an owner handler there is nowhere to send a rating, so the command does nothing.
        if (RateRequested is null) return;
        // Command parameters come from the view as strings; anything outside 1 to 5 is ignored.
        if (!int.TryParse(starsParam, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stars)
            || stars < 1 || stars > 5)
            return;
        try { await RateRequested(stars); }
        catch (Exception ex)
        {
            Log.Error(ex, "Comments: rate failed");
            ErrorText = CloudText.ErrorMessage("network");
        }
    }

    #endregion Commands

    #region Tree helpers

    /// <summary>Re-applies localized strings to already-loaded comments (language switch).</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(CommentsCountText));
        OnPropertyChanged(nameof(ComposerTestedLabel));
        OnPropertyChanged(nameof(ReplyingToText));
        OnPropertyChanged(nameof(RatingsCountText));
        foreach (var c in Comments)
            c.RaiseLocalized();
    }

    private string Year() => RunningYear?.Invoke() ?? string.Empty;

    private void Rebuild()
    {
        // Row builds kick off avatar downloads. A reader that finishes after
        // the family switched must not land its picture on a different
        // family's row.
        var familyGen = _familyGen;
        bool Superseded() => !IsCurrentFamily(familyGen);

        Comments.Clear();
        foreach (var c in _roots)
        {
            var vm = MakeVm(c, isReply: false, Superseded);
            foreach (var r in c.Replies)
                vm.Replies.Add(MakeVm(r, isReply: true, Superseded));
            Comments.Add(vm);
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    private CommentViewModel MakeVm(CloudComment c, bool isReply, Func<bool> superseded)
    {
        ActorInfo? who = null;
        if (!string.IsNullOrEmpty(c.UserId))
            _actors.TryGetValue(c.UserId, out who);
        // Busy state lives in _busy rather than on rows, because rebuilds recreate every row and
        // would otherwise lose it.
        var vm = new CommentViewModel(c, who, isReply) { IsBusy = _busy.Contains(c.Id) };
        if (!string.IsNullOrEmpty(vm.AvatarUrl))
            _images.Load($"a:{c.UserId}", vm.AvatarUrl!, 64, img => vm.Avatar = img, superseded);
        return vm;
    }

    private CommentViewModel? FindVm(string id)
    {
        foreach (var c in Comments)
        {
            if (c.Id == id) return c;
            foreach (var r in c.Replies)
                if (r.Id == id) return r;
        }
        return null;
    }

    private static CloudComment? FindIn(List<CloudComment> roots, string id)
    {
        var root = CommentTree.FindRoot(roots, id);
        if (root is null) return null;
        // Comments are searched two levels deep: roots and their direct replies.
        return root.Id == id ? root : root.Replies.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>Keeps the data copy and the visible row in step, so the next rebuild agrees.</summary>
    private void ApplyHelpful(string id, bool on, int count)
    {
        var data = FindIn(_roots, id);
        if (data is not null)
        {
            data.IFoundHelpful = on;
            // Counts are clamped at zero in both copies, in case a flip or server answer goes
            // negative.
            data.HelpfulCount = Math.Max(0, count);
        }

        var row = FindVm(id);
        if (row is not null)
        {
            row.IFoundHelpful = on;
            row.HelpfulCount = Math.Max(0, count);
        }
    }

    private void SetBusy(string id, bool busy)
    {
        if (busy) _busy.Add(id); else _busy.Remove(id);
        var row = FindVm(id);
        if (row is not null) row.IsBusy = busy;
    }

    /// <summary>
    /// Dialog capability, resolved per use: the DI container is populated
    /// later than this view model is constructed.
    /// </summary>
    private static IDialogService? Dialogs =>
        ServiceLocator.GetServiceOrDefault<IDialogService>();

    #endregion Tree helpers
}
