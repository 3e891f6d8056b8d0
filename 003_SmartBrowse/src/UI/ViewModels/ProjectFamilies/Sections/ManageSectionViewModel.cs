/*
 * Lists the scanned projects as rows and turns the user's row and toolbar actions into events that
 * the host page handles. Update replaces the project summaries and rebuilds the row list. Two
 * operations run here directly: exporting the cached families to a spreadsheet chosen through a
 * save dialog, and clearing the source's cache. Both the dialog service and the export service are
 * optional. Without them, export does nothing and cache clearing skips its confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies.Sections
{
    public partial class ManageSectionViewModel : LocalizedSectionViewModel
    {
        private readonly IProjectFamiliesSource _source;
        /// <summary>
        /// May be null. In that case export is skipped and cache clearing runs without asking for
        /// confirmation.
        /// </summary>
        private readonly IDialogService? _dialog;
        private readonly IInventoryExportService? _export;

        /// <summary>
        /// Starts empty so that the constructor's rebuild produces an empty row list instead of
        /// null.
        /// </summary>
        private IReadOnlyList<BrowseSectionViewModel.ProjectSummary> _summaries = Array.Empty<BrowseSectionViewModel.ProjectSummary>();

        /// <summary>
        /// Uses a mock source with no dialog or export service, so ExportInventory returns
        /// immediately when built this way.
        /// </summary>
        public ManageSectionViewModel()
            : this(new MockProjectFamiliesSource())
        {
        }

        public ManageSectionViewModel(IProjectFamiliesSource source,
            IDialogService? dialog = null,
            IInventoryExportService? export = null)
        {
            _source = source;
            _dialog = dialog;
            _export = export;

            RebuildLocalizedContent();
        }

        /// <summary>Pull the scanned projects in from the host page.</summary>
        public void Update(IReadOnlyList<BrowseSectionViewModel.ProjectSummary> summaries)
        {
            _summaries = summaries ?? Array.Empty<BrowseSectionViewModel.ProjectSummary>();
            RebuildLocalizedContent();
        }

        protected override void RebuildLocalizedContent()
        {
            // Converts the family count to text once here so that each row only carries display
            // strings.
            ManageProjects = _summaries
                .Select(s => new ManageProjectItem(s.Name, s.Path, s.FamilyCount.ToString(), s.HasConflict))
                .ToList();

            OnPropertyChanged(nameof(ManageProjects));
        }

        public IReadOnlyList<ManageProjectItem> ManageProjects { get; private set; }

        /// <summary>Raised when the user asks to add another project.</summary>
        public event EventHandler? AddRequested;

        /// <summary>Raised when the user removes a project; carries the project path.</summary>
        public event EventHandler<string>? RemoveRequested;

        /// <summary>Raised when the user asks for a rescan — the host handles it.</summary>
        public event EventHandler? RescanRequested;

        /// <summary>Raised after the cache has been cleared.</summary>
        public event EventHandler? CacheCleared;

        [RelayCommand]
        private void AddRvt() => AddRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The item is ignored. Rescanning a single row raises the same parameterless event as
        /// RescanAll, so the host cannot tell which project was chosen.
        /// </summary>
        [RelayCommand]
        private void RescanProject(ManageProjectItem? item) => RescanRequested?.Invoke(this, EventArgs.Empty);

        [RelayCommand]
        private void RemoveProject(ManageProjectItem? item)
        {
            // A null command parameter is ignored, and the host identifies the project only by its
            // path.
            if (item is not null) RemoveRequested?.Invoke(this, item.Path);
        }

        [RelayCommand]
        private void RescanAll() => RescanRequested?.Invoke(this, EventArgs.Empty);

        [RelayCommand]
        private async Task ExportInventory()
        {
            // Export needs both services and returns silently if either one is missing.
            if (_dialog is null || _export is null) return;
            try
            {
                // Exports only what the source already holds in its cache and triggers no scan. An
                // empty cache shows a message and stops.
                var families = _source.PeekCached();
                if (families.Count == 0)
                {
                    _dialog.ShowInfo(L("Action_ExportInventory"), L("Manage_ExportEmpty"));
                    return;
                }

                var defaultName = L("Inv_DefaultFileName");
                var filter = LocalizationService.GetString("Inv_FileFilter");
                var path = _dialog.ShowSaveFilePath(defaultName, filter, ".xlsx");
                // A cancelled save dialog gives no path, and the method then returns without any
                // message.
                if (string.IsNullOrEmpty(path)) return;

                // Runs the export on the thread pool, and ConfigureAwait(true) resumes on the
                // captured context so the following dialog call runs back on that context.
                await Task.Run(() => _export.ExportProjectFamilies(families, path)).ConfigureAwait(true);

                _dialog.ShowInfo(L("Action_ExportInventory"),
                    LF("Export_Success", path));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Project Families Manage: export inventory failed");
                // Failures of either the save dialog or the export are logged and then reported to
                // the user with the exception message.
                _dialog?.ShowError(L("Action_ExportInventory"), ex.Message);
            }
        }

        [RelayCommand]
        private async Task ClearCache()
        {
            try
            {
                // Without a dialog service the cache is cleared at once, with no confirmation.
                if (_dialog is not null)
                {
                    var ok = _dialog.ShowConfirm(L("Action_ClearCache"), L("Manage_ClearCacheDesc"));
                    if (!ok) return;
                }

                await _source.ClearCacheAsync().ConfigureAwait(true);
                // Raised only after the clear succeeds. A failure is only logged, and the user
                // sees no message.
                CacheCleared?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Project Families Manage: clear cache failed");
            }
        }

        /// <summary>
        /// One row in the manage projects list. <see cref="FamilyCount"/> is held
        /// as a string so the template never has to format.
        /// </summary>
        public sealed class ManageProjectItem
        {
            public ManageProjectItem(string name, string path, string familyCount, bool hasConflict)
            {
                Name = name;
                Path = path;
                FamilyCount = familyCount;
                HasConflict = hasConflict;
            }

            public string Name { get; }
            public string Path { get; }
            public string FamilyCount { get; }
            public bool HasConflict { get; }

            public string StatusText => HasConflict
                ? L("Manage_PF_StatusConflict")
                : L("Manage_PF_StatusRead");

            /// <summary>
            /// Gives the lower-cased extension with its leading dot, so "A.RVT" becomes ".rvt". An
            /// empty path gives an empty string.
            /// </summary>
            public string Extension => !string.IsNullOrEmpty(Path)
                ? System.IO.Path.GetExtension(Path).ToLowerInvariant()
                : string.Empty;
        }
    }
}
