/*
 * Holds the version history of the open family as rows that Load rebuilds wholesale. The host
 * assigns DownloadVersion, and the Download command passes the chosen row's id to it. HasVersions
 * and CountText are computed from Versions and are re-raised after each rebuild.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The expandable version history of the open family. Shell-agnostic: the host supplies the
/// download action.
/// </summary>
public sealed partial class VersionListViewModel : ObservableObject
{
    public ObservableCollection<VersionRowViewModel> Versions { get; } = new();

    public bool HasVersions => Versions.Count > 0;

    public string CountText => Versions.Count.ToString(CultureInfo.InvariantCulture);

    public Func<string, Task>? DownloadVersion { get; set; }

    public void Load(IReadOnlyList<FamilyVersionInfo>? versions)
    {
        Versions.Clear();
        // A null list is treated as empty and null entries are skipped, which is what lets Clear
        // call Load(null).
        foreach (var v in versions ?? new List<FamilyVersionInfo>())
        {
            if (v == null) continue;
            Versions.Add(new VersionRowViewModel(v));
        }

        // These are computed properties, so bindings would not refresh after Clear/Add without
        // these explicit notifications.
        OnPropertyChanged(nameof(HasVersions));
        OnPropertyChanged(nameof(CountText));
    }

    public void Clear() => Load(null);

    [RelayCommand]
    private async Task Download(VersionRowViewModel? row)
    {
        // With no host action assigned, or a row that cannot be downloaded, the command does
        // nothing.
        if (row == null || !row.CanDownload || DownloadVersion == null) return;

        try
        {
            // A failure is logged rather than rethrown, so a failing download does not escape the
            // command.
            await DownloadVersion(row.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Version download failed for {Version}", row.Id);
        }
    }

    /// <summary>Re-resolves the localized texts on every version row.</summary>
    public void RaiseLocalized()
    {
        foreach (var row in Versions)
        {
            row.RaiseLocalized();
        }
    }
}
