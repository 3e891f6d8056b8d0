/*
 * Loads and saves the settings as one whole AppSettings instance.
 */
namespace SmartBrowse.Services.Config;

public interface ISettingsService
{
    AppSettings Load();

    void Save(AppSettings settings);
}
