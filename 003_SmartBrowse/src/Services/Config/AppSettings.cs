using System.Collections.Generic;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Config;

/// <summary>
/// Application-level settings persisted to JSON.
/// Path: %APPDATA%\Lordador\SmartBrowse\settings.json
/// </summary>
public sealed class AppSettings
{
    /// <summary>Settings specific to the Internal Families Browser tab.</summary>
    public InternalFamiliesSettings InternalFamilies { get; set; } = new();

    /// <summary>Settings specific to the Asset Browser tab.</summary>
    public AssetBrowserSettings AssetBrowser { get; set; } = new();

    /// <summary>Settings for the Dalrebex Browse tab (cloud catalog).</summary>
    public DalrebexBrowseSettings DalrebexBrowse { get; set; } = new();

    /// <summary>Settings specific to the Project Families Browser window.</summary>
    public ProjectFamilySettings ProjectFamilyBrowser { get; set; } = new();

    /// <summary>General appearance settings.</summary>
    public AppearanceSettings Appearance { get; set; } = new();
}

/// <summary>Settings for the Internal Families Browser tab.</summary>
public sealed class InternalFamiliesSettings
{
    /// <summary>
    /// Defaults to the enum's zero value when absent from the JSON.
    /// </summary>
    public ViewMode DefaultViewMode { get; set; }

    public bool AlertOnUnusedFamilies { get; set; }

    public bool AutoDetectDiscipline { get; set; } = true;

    public bool ShowFamiliesWithoutInstances { get; set; } = true;

    public bool ResyncOnOpen { get; set; } = true;
}

/// <summary>Settings for the Asset Browser tab.</summary>
public sealed class AssetBrowserSettings
{
    public bool DefaultLibraryOffered { get; set; }

    /// <summary>
    /// New lists initialise the collections, so a fresh settings object never has null lists.
    /// </summary>
    public List<LibrarySource> Sources { get; set; } = new();

    public bool AutoReindex { get; set; } = true;

    public bool UseFileWatcher { get; set; } = true;

    /// <summary>
    /// Polling interval in minutes, used alongside or instead of the file watcher.
    /// </summary>
    public int PollingIntervalMin { get; set; } = 15;
}

/// <summary>Settings for the Dalrebex Browse tab.</summary>
public sealed class DalrebexBrowseSettings
{
    /// <summary>
    /// The default scope value is stored as this exact string, so it must match what the tab
    /// compares against.
    /// </summary>
    public string DefaultScope { get; set; } = "Privé";

    public bool EnableRealtime { get; set; } = true;

    public string CachedUserEmail { get; set; } = string.Empty;
}

/// <summary>Settings for the Project Families Browser window.</summary>
public sealed class ProjectFamilySettings
{
    public bool RememberProjects { get; set; } = true;

    /// <summary>
    /// Caps the recent list; RecentProjectPaths itself is not trimmed in this class.
    /// </summary>
    public int MaxRecentProjects { get; set; } = 10;

    public List<string> SavedProjectPaths { get; set; } = new();

    public List<string> RecentProjectPaths { get; set; } = new();

    public string LastLibraryFolder { get; set; } = string.Empty;
}

/// <summary>General appearance settings.</summary>
public sealed class AppearanceSettings
{
    /// <summary>
    /// Language code, defaulting to English.
    /// </summary>
    public string Language { get; set; } = "en";
}
