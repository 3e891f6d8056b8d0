using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The bell of a cloud window: badge, panel and rows for one surface ("community" or
/// "manufacturer"). The last fetched feed is kept, so <see cref="Refilter"/> rebuilds the rows
/// (after a language or preference change) without a round trip. Opening the panel fetches the
/// feed again and marks it seen.
/// </summary>
public sealed partial class CloudNotificationsViewModel : ObservableObject
{
    private readonly System.Func<Task<CloudNotificationFeed>>? _load;
    private readonly System.Func<Task>? _markSeen;
    private readonly System.Action<CloudNotification?>? _navigate;
    private readonly string _surface;
    private CloudNotificationFeed _feed = new();
    // Bumped by Reset: a feed that arrives for a previous account is dropped.
    private int _generation;

    /// <summary>Placeholder bell with no feed behind it (signed-out or offline windows).</summary>
    public CloudNotificationsViewModel()
        : this(null, null, null, string.Empty)
    {
    }

    public CloudNotificationsViewModel(
        System.Func<Task<CloudNotificationFeed>>? load,
        System.Func<Task>? markSeen,
        System.Action<CloudNotification?>? navigate,
        string surface)
    {
        _load = load;
        _markSeen = markSeen;
        _navigate = navigate;
        _surface = surface ?? string.Empty;
    }

    /// <summary>Raised after a fetched feed was applied.</summary>
    public event System.Action? FeedApplied;

    public ObservableCollection<NotificationRowViewModel> Items { get; } = new();

    [ObservableProperty]
    private bool _isPanelOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    private int _unreadCount;

    public bool HasUnread => UnreadCount > 0;

    /// <summary>"9+" past nine.</summary>
    public string BadgeText => UnreadCount > 9 ? "9+" : UnreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool IsEmpty => !IsLoading && Items.Count == 0;

    /// <summary>Server counter of new families from followed makers.</summary>
    public int NewFamiliesCount => _feed.NewFamilyUnreadCount;

    /// <summary>Server counter of new families from followed creators.</summary>
    public int CreatorFamiliesCount => _feed.CreatorFamilyCount;

    /// <summary>Fetches the feed for the badge without opening the panel. Never throws.</summary>
    public async Task LoadBadgeAsync()
    {
        if (_load is null) return;
        int generation = _generation;
        try
        {
            IsLoading = true;
            var feed = await _load();
            if (generation != _generation) return;
            Apply(feed ?? new CloudNotificationFeed());
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Notifications: feed load failed for {Surface}", _surface);
        }
        finally
        {
            if (generation == _generation) IsLoading = false;
        }
    }

    /// <summary>Rebuilds the rows from the kept feed: this surface's known kinds, minus the ones the preferences hide.</summary>
    public void Refilter()
    {
        Items.Clear();
        foreach (var n in _feed.Events ?? new List<CloudNotification>())
        {
            if (Shows(n)) Items.Add(new NotificationRowViewModel(n));
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Forgets the feed (account change, window closing) and drops any fetch in flight.</summary>
    public void Reset()
    {
        _generation++;
        _feed = new CloudNotificationFeed();
        Items.Clear();
        UnreadCount = 0;
        IsLoading = false;
        IsPanelOpen = false;
        OnPropertyChanged(nameof(NewFamiliesCount));
        OnPropertyChanged(nameof(CreatorFamiliesCount));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Opens the panel (fresh feed, then marked seen) or closes it.</summary>
    [RelayCommand]
    private async Task Toggle()
    {
        if (IsPanelOpen)
        {
            IsPanelOpen = false;
            return;
        }
        IsPanelOpen = true;
        await LoadBadgeAsync();
        if (!IsPanelOpen || _markSeen is null) return;
        int generation = _generation;
        try
        {
            await _markSeen();
            // The rows stay listed; only the badge clears.
            if (generation == _generation) UnreadCount = 0;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Notifications: mark seen failed for {Surface}", _surface);
        }
    }

    [RelayCommand]
    private void Close() => IsPanelOpen = false;

    /// <summary>A row was clicked: the panel closes and the window goes to what the row is about.</summary>
    [RelayCommand]
    private void Open(NotificationRowViewModel? row)
    {
        IsPanelOpen = false;
        if (row is null) return;
        try { _navigate?.Invoke(row.Model); }
        catch (System.Exception ex) { Log.Error(ex, "Notifications: navigation failed"); }
    }

    private void Apply(CloudNotificationFeed feed)
    {
        _feed = feed;
        // The server's total is the badge number; it is not recounted from the rows.
        UnreadCount = feed.TotalUnreadCount;
        Refilter();
        OnPropertyChanged(nameof(NewFamiliesCount));
        OnPropertyChanged(nameof(CreatorFamiliesCount));
        FeedApplied?.Invoke();
    }

    private bool Shows(CloudNotification? n)
    {
        if (n is null || !CloudNotification.IsKnownKind(n.Kind)) return false;
        if (_surface.Length > 0 && !NotificationSurface.Matches(_surface, n)) return false;
        if (n.IsModeration && !CloudNotificationPreferences.ShowModeration) return false;
        if (n.Kind == CloudNotification.KindNewFamily
            && _surface == FamilyScope.Manufacturer
            && !ManufacturerPreferences.NotifyNewProducts) return false;
        return true;
    }
}
