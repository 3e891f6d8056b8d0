/*
 * Loads and saves the application settings as indented JSON under the user's roaming
 * application-data folder, and keeps the last loaded or saved instance in memory. After the first
 * Load, every call returns that same object, so all callers share and change one instance. Save
 * writes the file first and replaces the cache only if the write succeeded; failures are logged,
 * not thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace SmartBrowse.Services.Config;

/// <summary>
/// Reads and writes <see cref="AppSettings"/> as JSON to
/// %APPDATA%\Lordador\SmartBrowse\settings.json.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly string _path;
    private readonly ILogger _logger;
    private AppSettings? _cache;

    public SettingsService(ILogger logger)
    {
        _logger = logger;
        var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _path = Path.Combine(appDataRoot, "Lordador", "SmartBrowse", "settings.json");
    }

    /// <inheritdoc />
    public AppSettings Load()
    {
        if (_cache != null) return _cache;

        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                _cache = JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
                return _cache;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to load settings — using defaults");
        }

        // This line runs when the file is missing, cannot be read, or deserializes badly. The
        // defaults are cached too, so a failed read is not retried until a successful Save
        // replaces the cache.
        _cache = new AppSettings();
        return _cache;
    }

    /// <inheritdoc />
    public void Save(AppSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonConvert.SerializeObject(settings, Formatting.Indented));
            _cache = settings;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save settings");
        }
    }
}
