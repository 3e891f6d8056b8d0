/*
 * Backs the creators area: a directory, a followed-creators page, a profile page and a suggestions
 * strip, all sharing one card per creator user id. CardFor hands the three child view models each
 * card, updating a cached card in place and queueing any avatar or cover image it still lacks. The
 * account generation _gen is captured before each asynchronous step and compared afterwards, so
 * image loads, follow results and suggestions that finish after ResetForAccountChange or Detach
 * are dropped. Card follow and open actions flow back here, where they mark the following page
 * stale and raise events for the host.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Config;
using Serilog;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// The Creators surface, sibling to Families and Topics: a directory of creators,
/// a followed-creators page, follow / unfollow straight from a card, and a public
/// profile page.
/// </summary>
/// <remarks>
/// Cards are cached per user and their avatar / cover images kept once loaded,
/// so a creator's portrait never refetches.
/// </remarks>
public sealed class CommunityCreatorsViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on suggestion cards; the suggestions request asks for 24 creators and keeps at
    /// most this many.
    /// </summary>
    internal const int SuggestedMax = 6;

    private const int AvatarWidth = 96;
    private const int CardCoverWidth = 480;

    private readonly ICreatorProfilesClient _client;
    private readonly CloudImageLoader _images;
    /// <summary>
    /// Card cache keyed by user id with ordinal comparison, so ids that differ only in case get
    /// separate cards.
    /// </summary>
    private readonly Dictionary<string, CreatorCardViewModel> _cards =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Account generation; ResetForAccountChange and Detach bump it, making in-flight work see
    /// itself as stale.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Suggestion request generation; each LoadSuggestedAsync call bumps it, so only the latest
    /// call may fill the strip.
    /// </summary>
    private int _suggestGen;
    /// <summary>
    /// Set once the edit URL fetch has started, so later profile opens don't start another.
    /// </summary>
    private bool _editUrlRequested;

    public CommunityCreatorsViewModel(
        ICreatorProfilesClient client,
        CloudImageLoader images,
        Dispatcher dispatcher,
        Func<CloudFamilyItem, CloudFamilyItemViewModel> familyCard,
        Action<IReadOnlyList<CloudFamilyItemViewModel>, Func<bool>> loadThumbs)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _images = images ?? throw new ArgumentNullException(nameof(images));
        ArgumentNullException.ThrowIfNull(dispatcher);

        // Posts work to the UI dispatcher at Background priority; handed to the profile and
        // following pages.
        Action<Action> toUi = a => dispatcher.InvokeAsync(a, System.Windows.Threading.DispatcherPriority.Background);

        // The directory receives only a page fetcher fixed to its page size and no cancellation
        // token; it supplies sort, query and cursor.
        Directory = new(
            (sort, query, cursor) => _client.ListAsync(sort, query, cursor, CreatorsDirectoryViewModel.PageSize, default),
            CardFor,
            dispatcher);

        Profile = new(client, CardFor, familyCard, images, toUi, loadThumbs);
        Following = new(
            client,
            CardFor,
            familyCard,
            toUi,
            loadThumbs);
    }

    /// <summary>Raised when a profile should open.</summary>
    public event Action<string?, string?>? ProfileRequested;

    /// <summary>Raised when a follow changed the set you follow.</summary>
    public event Action? FollowsChanged;

    public CreatorsDirectoryViewModel Directory { get; }
    public CreatorProfileViewModel Profile { get; }
    public FollowingPageViewModel Following { get; }

    public ObservableCollection<CreatorCardViewModel> Suggested { get; } = [];
    public bool HasSuggested => Suggested.Count > 0;

    /// <summary>
    /// Returns the (possibly freshly cached) card for a profile, with its portrait
    /// work queued. Cards are per user, so seeing a creator again shows the same
    /// card, never a duplicate.
    /// </summary>
    public CreatorCardViewModel? CardFor(CreatorProfile p)
    {
        if (p is null || string.IsNullOrEmpty(p.UserId)) return null;
        // A known user gets the same card refreshed with the new profile data, so every list
        // showing that creator shows one instance.
        if (_cards.TryGetValue(p.UserId, out var card)) card.Update(p);
        else
        {
            card = new(p, OnOpen, FollowAsync, OnFollowChanged);
            _cards[p.UserId] = card;
        }
        LoadImages(card);
        return card;
    }

    /// <summary>A card already in hand, so the profile opens with it.</summary>
    public CreatorCardViewModel? CachedCard(string? userId)
        => string.IsNullOrEmpty(userId) ? null
            : _cards.TryGetValue(userId, out var card) ? card : null;

    private void LoadImages(CreatorCardViewModel card)
    {
        // Captured so each image callback can tell whether the account changed since the load was
        // queued.
        var gen = _gen;
        // Images already set are skipped; the "ua:" and "uc:" prefixes keep avatar and cover loads
        // for one user under separate keys.
        if (card.Avatar is null && !string.IsNullOrEmpty(card.Model.AvatarUrl))
            _images.Load($"ua:{card.UserId}", card.Model.AvatarUrl, AvatarWidth, img => card.Avatar = img, () => gen != _gen);
        if (card.Cover is null && !string.IsNullOrEmpty(card.Model.CoverUrl))
            _images.Load($"uc:{card.UserId}", card.Model.CoverUrl, CardCoverWidth, img => card.Cover = img, () => gen != _gen);
    }

    public void OpenProfile(string? userId, string? handle)
    {
        if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(handle)) return;
        try
        {
            // Starts the one-time edit URL fetch before the profile loads, so the link can fill in
            // while the profile is shown.
            EnsureProfileEditUrl();
            // A leading "@" is stripped, so a handle of "@ann" loads as "ann"; a null handle
            // becomes empty and the cached card, if any, is passed along.
            Profile.Load(userId, (handle ?? string.Empty).TrimStart('@'), CachedCard(userId));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Creators: open profile {Id} failed", userId);
        }
    }

    private void OnOpen(CreatorCardViewModel card)
    {
        if (card is null) return;
        ProfileRequested?.Invoke(card.UserId, card.Model.Handle);
    }

    /// <summary>
    /// Sets the follow state; a result that arrives after an account change is
    /// reported as cancelled.
    /// </summary>
    private async Task<CloudResult<CreatorFollowState>> FollowAsync(CreatorCardViewModel card, bool follow)
    {
        var gen = _gen;
        // ConfigureAwait(true) resumes on the captured context, so the generation check and the
        // caller's follow-up run on the UI thread.
        var result = await _client
            .SetFollowAsync(card.UserId, follow, default)
            .ConfigureAwait(true);
        // An account change during the request turns even a successful result into a "cancelled"
        // failure with code 0.
        return gen != _gen ? CloudResult<CreatorFollowState>.Fail("cancelled", 0) : result;
    }

    private void OnFollowChanged(CreatorCardViewModel card)
    {
        // The following page is only marked stale here, not reloaded.
        Following.MarkStale();
        FollowsChanged?.Invoke();
    }

    /// <summary>
    /// The suggestions strip, picked from the most-followed creators.
    /// </summary>
    public async Task LoadSuggestedAsync()
    {
        var gen = ++_suggestGen;
        var acct = _gen;
        try
        {
            var r = await _client
                .ListAsync(CreatorSort.Followers, null, null, 24, default)
                .ConfigureAwait(true);

            // Drops the result if a newer suggestions call started or the account changed while
            // waiting.
            if (gen != _suggestGen || acct != _gen) return;
            if (!r.Ok || r.Value is null) { Log.Warning("Creators: suggestions failed ({Code})", r.ErrorCode); return; }

            // The strip is replaced, not merged; profiles for which CardFor returns null are left
            // out.
            Suggested.Clear();
            foreach (var p in CreatorDirectory.Suggest(r.Value.Creators, SuggestedMax))
            {
                if (CardFor(p) is { } card) Suggested.Add(card);
            }
            // HasSuggested is computed from Suggested.Count, so its change is raised by hand.
            OnPropertyChanged(nameof(HasSuggested));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Creators: suggestions failed");
        }
    }

    private void EnsureProfileEditUrl()
    {
        if (_editUrlRequested) return;
        _editUrlRequested = true;
        // Fire-and-forget; the flag stays set even when the fetch fails.
        _ = LoadProfileEditUrlAsync();
    }

    private async Task LoadProfileEditUrlAsync()
    {
        try
        {
            var url = await ProfileEditUrlSource.GetAsync().ConfigureAwait(true);
            // A null URL is stored as an empty string.
            Profile.ProfileEditUrl = url ?? string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Creators: profile edit URL failed");
        }
    }

    public void ResetForAccountChange()
    {
        // Bumping both generations before clearing makes pending loads discard their results
        // instead of writing to cards of the old account.
        _gen++;
        _suggestGen++;
        _cards.Clear();
        Suggested.Clear();
        OnPropertyChanged(nameof(HasSuggested));
        Directory.Reset();
        Profile.Reset();
        Following.Reset();
    }

    public void Detach()
    {
        // Unlike ResetForAccountChange, this keeps the card cache and the suggestions and only
        // stops in-flight work.
        _gen++;
        _suggestGen++;
        Directory.Detach();
        Profile.Cancel();
        Following.Cancel();
    }

    public void RaiseLocalized()
    {
        // Refreshes localized text on every cached card, including cards not currently shown.
        foreach (var card in _cards.Values) card.RaiseLocalized();
        Directory.RaiseLocalized();
        Profile.RaiseLocalized();
        Following.RaiseLocalized();
    }
}
