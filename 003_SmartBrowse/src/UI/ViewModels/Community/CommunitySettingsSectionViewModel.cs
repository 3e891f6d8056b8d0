using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// Community slice of the very shared SettingsPageViewModel: the two local Community toggles and the
/// cloud notification preferences. The parent, Cloud State and version/about stay central.
/// The event carries the new value so the parent reacts without re-reading the settings file.
/// </summary>
public partial class CommunitySettingsSectionViewModel : ObservableObject
{
    private readonly ICreatorProfilesClient? _prefsClient;
    private int _prefsGen;

    [ObservableProperty] private bool _arePrefsLoaded;

    /// <summary>Fires when the filter toggle really changed on screen; the page refreshes Creations only then.</summary>
    public event System.Action<bool>? FilterMyRevitVersionChanged;

    /// <summary>Fires on a real change so the page repoints an open Creations list at the new default.</summary>
    public event System.Action<bool>? ListViewByDefaultChanged;

    /// <summary>Moderation changed from our own sheet, so the header bell mirrors it without a round trip.</summary>
    public event System.Action? ShowModerationChanged;

    public bool FilterMyRevitVersion
    {
        get => CommunityPreferences.FilterMyRevitVersion;
        set
        {
            try
            {
                // Setting the same value again does not write the file or raise the event.
                if (value == CommunityPreferences.FilterMyRevitVersion) return;
                CommunityPreferences.FilterMyRevitVersion = value;
                OnPropertyChanged(nameof(FilterMyRevitVersion));
                FilterMyRevitVersionChanged?.Invoke(value);
            }
            catch (System.Exception ex) { Log.Error(ex, "Community: saving FilterMyRevitVersion failed"); }
        }
    }

    public bool ListViewByDefault
    {
        get => CommunityPreferences.ListViewByDefault;
        set
        {
            try
            {
                if (value == CommunityPreferences.ListViewByDefault) return;
                CommunityPreferences.ListViewByDefault = value;
                OnPropertyChanged(nameof(ListViewByDefault));
                ListViewByDefaultChanged?.Invoke(value);
            }
            catch (System.Exception ex) { Log.Error(ex, "Community: saving the default view failed"); }
        }
    }

    /// <summary>
    /// Without a client, loading does nothing and every notification toggle snaps back.
    /// </summary>
    public CommunitySettingsSectionViewModel() : this(prefsClient: null) { }

    private CreatorNotifPrefs _prefs = new();
    private readonly HashSet<string> _prefsInFlight = new(System.StringComparer.Ordinal);

    [ObservableProperty] private string _prefsError = string.Empty;

    public CommunitySettingsSectionViewModel(ICreatorProfilesClient? prefsClient) => _prefsClient = prefsClient;

    public bool HasPrefsError => !string.IsNullOrEmpty(PrefsError);

    partial void OnPrefsErrorChanged(string value) => OnPropertyChanged(nameof(HasPrefsError));

    public bool NotifReplies
    {
        get => _prefs.Replies;
        set { _ = SetPrefAsync("replies", value); }
    }

    public bool NotifModeration
    {
        get => _prefs.Moderation;
        set { _ = SetPrefAsync("moderation", value); }
    }

    public bool NotifFollowedCreators
    {
        get => _prefs.FollowedCreators;
        set { _ = SetPrefAsync("followedCreators", value); }
    }

    // Reads the cloud truth when the page opens; a generation check drops it when the disclosure closed first.
    public async Task LoadNotifPrefsAsync()
    {
        if (_prefsClient == null) return;
        // Each load takes a new generation, so if two loads overlap only the latest one may write
        // its result.
        int gen = ++_prefsGen;
        PrefsError = string.Empty;
        try
        {
            var result = await _prefsClient.GetNotifPrefsAsync().ConfigureAwait(true);
            // A reset or a later load happened while this one awaited. Its result belongs to an
            // older state and is dropped.
            if (gen != _prefsGen) return;
            if (!result.Ok || result.Value == null)
            {
                Log.Warning("Community: notification preferences load failed ({Code})", result.ErrorCode);
                PrefsError = CloudText.L("Comm_Settings_NotifLoadError");
                return;
            }
            _prefs = result.Value;
            // Saves are refused until this is set, so nothing is sent while the on-screen values
            // are still the defaults.
            ArePrefsLoaded = true;
            RaisePrefs();
            // The local moderation setting follows the cloud value so the header bell matches it.
            MirrorModeration();
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Community: notification preferences load failed");
            if (gen == _prefsGen) PrefsError = CloudText.L("Comm_Settings_NotifLoadError");
        }
    }

    private async Task SetPrefAsync(string key, bool value)
    {
        // Bindings call this setter on every toggle. When the change is refused (no client,
        // nothing loaded yet, or a save for this key still pending), re-raising pushes the stored
        // value back so the checkbox snaps back instead of showing a state that was never saved.
        if (_prefsClient == null || !ArePrefsLoaded || _prefsInFlight.Contains(key)) { RaisePrefs(); return; }
        if (_prefs.Get(key) == value) return;
        // The generation is taken before the await. A reset or reload while the call is out bumps
        // it, and every write after the await is then skipped.
        int gen = _prefsGen;
        // The value before the change is kept so a failed save restores only this key. Other keys
        // the server returned in the meantime stay as they are.
        bool before = _prefs.Get(key);
        // The change is applied optimistically, so the toggle shows the new value while the
        // request runs.
        _prefs = _prefs.With(key, value);
        // Only one request per key runs at a time. A second toggle of the same key is refused
        // until this one settles, so two answers cannot arrive out of order.
        _prefsInFlight.Add(key);
        PrefsError = string.Empty;
        RaisePrefs();
        try
        {
            var result = await _prefsClient.SetNotifPrefAsync(key, value).ConfigureAwait(true);
            if (gen != _prefsGen) return;
            // On success the server's full preference set replaces the local one, so any key it
            // changed as well is taken too.
            if (result.Ok && result.Value != null) _prefs = result.Value;
            else
            {
                Log.Warning("Community: saving notification preference {Key} failed ({Code})", key, result.ErrorCode);
                _prefs = _prefs.With(key, before);
                PrefsError = CloudText.L("Comm_Settings_NotifSaveError");
            }
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Community: saving notification preference {Key} failed", key);
            if (gen == _prefsGen)
            {
                _prefs = _prefs.With(key, before);
                PrefsError = CloudText.L("Comm_Settings_NotifSaveError");
            }
        }
        finally
        {
            // The key is removed even for a stale generation. ResetNotifPrefs has already cleared
            // the set, and Remove on a missing key does nothing.
            _prefsInFlight.Remove(key);
            // The pending state is generation-local; an old answer must not write over a newer account.
            if (gen == _prefsGen) { RaisePrefs(); MirrorModeration(); }
        }
    }

    /// <summary>Logout and page leave: nothing of the previous account shows a second before the next reads it.</summary>
    public void ResetNotifPrefs()
    {
        // This invalidates every pending load and save, so their answers are ignored when they
        // arrive.
        _prefsGen++;
        _prefsInFlight.Clear();
        _prefs = new CreatorNotifPrefs();
        ArePrefsLoaded = false;
        PrefsError = string.Empty;
        RaisePrefs();
    }

    private void MirrorModeration()
    {
        try
        {
            // The event is raised only on a real change, so the bell is not refreshed needlessly.
            if (CloudNotificationPreferences.ShowModeration == _prefs.Moderation) return;
            CloudNotificationPreferences.ShowModeration = _prefs.Moderation;
            ShowModerationChanged?.Invoke();
        }
        catch (System.Exception ex) { Log.Warning(ex, "Community: mirroring the moderation preference failed"); }
    }

    private void RaisePrefs()
    {
        OnPropertyChanged(nameof(NotifReplies));
        OnPropertyChanged(nameof(NotifModeration));
        OnPropertyChanged(nameof(NotifFollowedCreators));
    }
}
