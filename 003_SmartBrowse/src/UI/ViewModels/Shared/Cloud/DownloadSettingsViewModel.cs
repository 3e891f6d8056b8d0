using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using Serilog;
using SmartBrowse.Services.Dialog;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The "Downloads" settings page value source: the downloads folder, the after-download mode and the
/// place-after-download toggle, with commands to pick, reset and open the folder. Persistence stays in
/// <see cref="DownloadPreferences"/> and <see cref="PlacementPreferences"/>; failures are logged.
/// </summary>
public sealed partial class DownloadSettingsViewModel : ObservableObject
{
    /// <summary>
    /// May be null when DI has nothing registered; Browse then does nothing.
    /// </summary>
    private readonly IDialogService? _dialog;

    /// <summary>Designer/parameterless entry: resolves the dialog service from DI.</summary>
    public DownloadSettingsViewModel()
        : this(ServiceLocator.GetServiceOrDefault<IDialogService>())
    {
    }

    public DownloadSettingsViewModel(IDialogService? dialog)
    {
        _dialog = dialog;
    }

    /// <summary>The current downloads folder (custom or default).</summary>
    public string Folder => DownloadPreferences.Folder;

    /// <summary>True when a custom folder is in use.</summary>
    public bool IsCustomFolder => DownloadPreferences.IsCustomFolder;

    /// <summary>After-download mode = Load.</summary>
    public bool IsLoadMode => DownloadPreferences.AfterDownload == AfterDownloadMode.Load;

    /// <summary>After-download mode = Save.</summary>
    public bool IsSaveMode => DownloadPreferences.AfterDownload == AfterDownloadMode.Save;

    /// <summary>"Place automatically" only makes sense under Load (the file is loaded, not just saved).</summary>
    public bool CanPlace => IsLoadMode;

    /// <summary>
    /// When "Place automatically" is unavailable (Save mode), explains why — shown as a tooltip.
    /// <c>null</c> when placement is actually usable, so the tooltip shows nothing then.
    /// </summary>
    public string? PlaceTooltip => CanPlace ? null : CloudText.L("Dl_PlaceDisabledTip");

    /// <summary>Place after download — two-way backed by <see cref="PlacementPreferences"/>.</summary>
    public bool PlaceAfterDownload
    {
        get => PlacementPreferences.PlaceAfterDownload;
        set
        {
            try
            {
                // Skips the store and the notification when the value is unchanged.
                if (value == PlacementPreferences.PlaceAfterDownload) return;
                // The notification follows only a successful store; if storing throws, the binding
                // keeps its old state and the error is logged.
                PlacementPreferences.PlaceAfterDownload = value;
                OnPropertyChanged(nameof(PlaceAfterDownload));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Downloads settings: saving PlaceAfterDownload failed");
            }
        }
    }

    [RelayCommand]
    private void SetAfterDownloadMode(string? mode)
    {
        // Notifications follow only a successful store. Anything but "save" (also null) selects Load.
        try
        {
            // Compared case-insensitively, so "Save" from a XAML CommandParameter also selects
            // Save.
            var newMode = string.Equals(mode, "save", StringComparison.OrdinalIgnoreCase)
                ? AfterDownloadMode.Save
                : AfterDownloadMode.Load;
            if (DownloadPreferences.AfterDownload == newMode) return;
            DownloadPreferences.AfterDownload = newMode;
            OnPropertyChanged(nameof(IsLoadMode));
            OnPropertyChanged(nameof(IsSaveMode));
            // CanPlace and PlaceTooltip derive from the mode, so they must be raised together with
            // it.
            OnPropertyChanged(nameof(CanPlace));
            OnPropertyChanged(nameof(PlaceTooltip));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Downloads settings: saving the after-download mode failed");
        }
    }

    [RelayCommand]
    private void Browse()
    {
        try
        {
            if (_dialog is null) return;
            var picked = _dialog.ShowFolderPicker(CloudText.L("Dl_PickFolderTitle"));
            // An empty or whitespace result leaves the current folder untouched.
            if (string.IsNullOrWhiteSpace(picked)) return; // cancelled

            DownloadPreferences.Folder = picked;
            // A stale open-folder error for the old path would be misleading after the folder
            // changes.
            OpenFolderError = string.Empty;
            OnPropertyChanged(nameof(Folder));
            OnPropertyChanged(nameof(IsCustomFolder));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Downloads settings: folder picker failed");
        }
    }

    [RelayCommand]
    private void ResetFolder()
    {
        try
        {
            // An empty value clears the custom folder; Folder then reports the default and
            // IsCustomFolder turns false.
            DownloadPreferences.Folder = string.Empty;
            OpenFolderError = string.Empty;
            OnPropertyChanged(nameof(Folder));
            OnPropertyChanged(nameof(IsCustomFolder));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Downloads settings: reset folder failed");
        }
    }

    [ObservableProperty]
    private string _openFolderError = string.Empty;

    [RelayCommand]
    private void OpenFolder()
    {
        // Read once so the error message names the same path that was tried.
        var folder = Folder;
        try
        {
            // The folder may not exist yet (for example the default before any download), and
            // opening a missing path would fail.
            Directory.CreateDirectory(folder);
            // UseShellExecute is required for a folder path, so the shell's file browser opens it.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            OpenFolderError = string.Empty;
        }
        catch (Exception ex)
        {
            // Don't claim "opened"; show the failure.
            Log.Warning(ex, "Downloads settings: could not open {Folder}", folder);
            OpenFolderError = CloudText.LF("Dl_OpenFolderFailed", folder);
        }
    }
}
