/*
 * Backs the settings panel with two preference toggles that read and write static preference
 * stores directly, along with the cache folder and its readable size as reported by the source.
 * ClearCache asks for confirmation when a dialog service exists, clears the source's cache, raises
 * the CacheSize notification again and then raises CacheCleared. The cache properties are computed
 * from the source on every read, so raising their change notifications is what refreshes them.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Services.Dialog;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies.Sections
{
    public partial class SettingsSectionViewModel : LocalizedSectionViewModel
    {
        private readonly IProjectFamiliesSource _source;
        private readonly IDialogService? _dialog;

        public SettingsSectionViewModel()
            : this(new MockProjectFamiliesSource())
        {
        }

        public SettingsSectionViewModel(IProjectFamiliesSource source, IDialogService? dialog = null)
        {
            _source = source;
            _dialog = dialog;

            RebuildLocalizedContent();
        }

        public bool PlaceAfterDownload
        {
            get => PlacementPreferences.PlaceAfterDownload;
            set
            {
                // Writes and notifies only when the value actually changes, so each real toggle
                // raises exactly one notification.
                if (value == PlacementPreferences.PlaceAfterDownload) return;
                PlacementPreferences.PlaceAfterDownload = value;
                OnPropertyChanged();
            }
        }

        public bool ConfirmBeforeRemove
        {
            get => ProjectFamiliesPreferences.ConfirmBeforeRemove;
            set
            {
                if (value == ProjectFamiliesPreferences.ConfirmBeforeRemove) return;
                ProjectFamiliesPreferences.ConfirmBeforeRemove = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Not stored: each binding read queries the source again.
        /// </summary>
        public string CacheLocation => _source.GetCacheDirectory();
        public string CacheSize => HumanBytes(_source.GetCacheSizeBytes());

        public event EventHandler? CacheCleared;

        [RelayCommand]
        private async Task ClearCache()
        {
            try
            {
                if (_dialog is not null)
                {
                    var ok = _dialog.ShowConfirm(L("Action_ClearCache"), L("Manage_ClearCacheDesc"));
                    if (!ok) return;
                }

                await _source.ClearCacheAsync().ConfigureAwait(true);
                // Raised so that the binding reads the size again after the cache has been
                // emptied.
                OnPropertyChanged(nameof(CacheSize));
                CacheCleared?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Project Families Settings: clear cache failed");
            }
        }

        /// <summary>
        /// Only the two cache properties are notified again, which makes bindings re-query the
        /// source.
        /// </summary>
        protected override void RebuildLocalizedContent()
        {
            OnPropertyChanged(nameof(CacheLocation));
            OnPropertyChanged(nameof(CacheSize));
        }

        /// <summary>
        /// Zero or negative input gives "0" plus the MB label. 1,572,864 bytes is 1.5 MB and shows
        /// as "1.5". At 1024 MB or more the unit switches, so 1,610,612,736 bytes shows as "1.5"
        /// GB. The decimal separator follows the current culture, and anything under about 52 KB
        /// shows as "0.0".
        /// </summary>
        private static string HumanBytes(long bytes)
        {
            if (bytes <= 0) return "0 " + SizeUnits.MB;
            var mb = bytes / 1024.0 / 1024.0;
            if (mb >= 1024.0)
            {
                var gb = mb / 1024.0;
                return gb.ToString("0.0", CultureInfo.CurrentCulture) + " " + SizeUnits.GB;
            }

            return mb.ToString("0.0", CultureInfo.CurrentCulture) + " " + SizeUnits.MB;
        }
    }
}
