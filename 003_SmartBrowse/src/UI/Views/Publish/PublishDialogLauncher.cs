using System;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Community;
using SmartBrowse.UI.ViewModels.Publish;

namespace SmartBrowse.UI.Views.Publish
{
    /// <summary>Opens the Publish dialog (Community tab) for a brand-new submission, an update of a
    /// published family, or a resume of an unfinished draft — wiring the source picker's households
    /// source (loaded Revit families + the member's existing submissions) and the family exporter.</summary>
    internal static class PublishDialogLauncher
    {
        // Only one publish dialog at a time — a later entry point activates the open one
        // instead of opening a second publish window.
        private static PublishDialog? _open;

        /// <summary>The browse window's "Publish" action — a brand-new contribution.</summary>
        public static void OpenFromCommunityWindow(Window owner, CommunityBrowseWindowViewModel windowVm)
        {
            try
            {
                // Checked before resolving services, so a second request only raises the existing
                // dialog and builds nothing.
                if (ActivateOpen()) return;
                var services = CommunityPublishServices.Resolve();
                // The picker greys out already-published families here, because this entry point
                // is for a brand-new contribution only.
                var vm = PublishDialogViewModel.ForCommunityWindow(Dialogs(), BuildPicker(services, greyPublished: true),
                    ExportDelegate(), services);
                Show(vm, owner, windowVm);
            }
            catch (Exception ex) { Log.Error(ex, "Community: opening the publish dialog failed"); }
        }

        /// <summary>The window's update button / a row's "Update…" — a changed revision of a
        /// published family. <paramref name="rejected"/> is the family's previous rejected
        /// revision when resubmitting after a rejection (null otherwise)
        /// (<see cref="PublishDialogViewModel.ForUpdate"/>).</summary>
        public static void OpenUpdate(Window owner, CommunityBrowseWindowViewModel windowVm,
            CommunityContribution family, PublishMode mode, CommunitySubmission? rejected = null)
        {
            try
            {
                if (family is null) return;
                if (ActivateOpen()) return;
                var services = CommunityPublishServices.Resolve();
                // Published families stay selectable in this picker (greyPublished: false), since
                // an update starts from one of them.
                var vm = PublishDialogViewModel.ForUpdate(family, mode, rejected, Dialogs(), services,
                    BuildPicker(services, greyPublished: false), ExportDelegate());
                Show(vm, owner, windowVm);
            }
            catch (Exception ex) { Log.Error(ex, "Community: opening the update dialog failed for {Id}", family?.Id); }
        }

        /// <summary>A draft row's "Resume…" — reopens a saved publish draft.
        /// <paramref name="family"/> is the household's community row. When no resumable
        /// view-model can be built, a warning is logged and the list is refreshed.</summary>
        public static void OpenResume(Window owner, CommunityBrowseWindowViewModel windowVm,
            CommunityContribution family)
        {
            try
            {
                if (family is null) return;
                if (ActivateOpen()) return;
                var services = CommunityPublishServices.Resolve();
                var draftId = family.ActiveSubmission?.Id;
                // An empty or missing draft id passes null to ForResume, and a null store also
                // yields null; either case falls to the warning branch below.
                var vm = PublishDialogViewModel.ForResume(
                    string.IsNullOrEmpty(draftId) ? null : services.Store?.TryLoad(draftId),
                    family.Name, Dialogs(), services, family);
                if (vm is null)
                {
                    Log.Warning("Community: resume not possible for submission {Id}", draftId);
                    // The refresh lets the list drop or correct a draft row that can no longer be
                    // resumed.
                    windowVm?.RefreshAfterPublish();
                    return;
                }
                Show(vm, owner, windowVm);
            }
            catch (Exception ex) { Log.Error(ex, "Community: opening the resume dialog failed for {Id}", family?.Id); }
        }

        /// <summary>Brings the open publish dialog to the front; false when none is open.</summary>
        private static bool ActivateOpen()
        {
            if (_open is null) return false;
            // Activation failures are only logged; true is still returned so the caller never
            // opens a second dialog.
            try { _open.Activate(); }
            catch (Exception ex) { Log.Debug(ex, "Publish dialog activate failed"); }
            return true;
        }

        private static IDialogService? Dialogs() => ServiceLocator.GetServiceOrDefault<IDialogService>();

        /// <summary>
        /// The picker's households source: the loaded Revit families of the active document
        /// followed by the member's own submissions. Both are delegates, so the entries are
        /// fetched when the picker asks for them rather than snapshotted at open time.
        /// </summary>
        private static PublishSourcePickerViewModel BuildPicker(CommunityPublishServices services, bool greyPublished)
        {
            var source = ServiceLocator.GetServiceOrDefault<IInternalFamiliesDataSource>();
            // Without a service or an active document the picker gets no loaded-families delegate,
            // so only published entries can be offered.
            var hosted = source is not null && RevitContext.HasActiveDocument
                ? new Func<System.Threading.CancellationToken, Task<System.Collections.Generic.IReadOnlyList<Models.LoadedFamilyRecord>>>(
                    ct => source.GetLoadedFamiliesAsync(ct))
                : null;
            var client = services?.Client;
            // A null client leaves the picker with no published-submissions source, rather than
            // failing the open.
            var published = client is not null
                ? new Func<System.Threading.CancellationToken, Task<System.Collections.Generic.IReadOnlyList<CommunityContribution>>>(
                    ct => client.ListAsync(ct))
                : null;
            return new PublishSourcePickerViewModel(hosted, published, RevitContext.ActiveDocumentName, greyPublished);
        }

        /// <summary>Export delegate — id → temp .rfa via the host's family service.</summary>
        private static Func<long, System.Threading.CancellationToken, Task<FamilyExportResult>>? ExportDelegate()
        {
            var revit = ServiceLocator.GetServiceOrDefault<IRevitFamilyService>();
            // A null delegate is returned when no Revit family service is registered; the
            // view-model receives it as is.
            return revit is null ? null : (id, ct) => revit.ExportFamilyToTempAsync(id, ct);
        }

        /// <summary>Builds and shows the dialog instance, owned by the Community browse window when it is visible.</summary>
        private static void Show(PublishDialogViewModel vm, Window owner, CommunityBrowseWindowViewModel windowVm)
        {
            var dialog = new PublishDialog(vm);
            var ownerVisible = owner is not null && owner.IsVisible;
            if (ownerVisible) dialog.Owner = owner; // bind ownership only for a visible owner
            // Closing clears the single-instance slot first, so a later entry point can open a new
            // dialog even if the refresh below throws.
            dialog.Closed += (_, _) =>
            {
                _open = null;
                try
                {
                    if (owner is not null)
                    {
                        // The owner is re-enabled unconditionally, covering the case where it was
                        // disabled while visible and hidden later.
                        owner.IsEnabled = true;
                        if (owner.IsVisible) owner.Activate();
                    }
                    // Re-read the list only when the server state changed.
                    if (vm.ServerStateChanged && !vm.ShowManageRequested)
                        windowVm?.RefreshAfterPublish();
                }
                catch (Exception ex) { Log.Warning(ex, "Community: after-publish refresh failed"); }
            };
            try
            {
                dialog.Show();
                // The slot is set only after Show succeeds, so a failed show never leaves a stale
                // dialog blocking later opens.
                _open = dialog;
                // Disabling a visible owner after a modeless Show mimics a modal dialog while
                // keeping the Revit host responsive.
                if (ownerVisible) owner!.IsEnabled = false; // modal-equivalent
            }
            catch
            {
                // WPF Show() can throw after wiring ownership; ensure the singleton flag,
                // the disabled owner and the dialog's service hooks are released.
                _open = null;
                if (ownerVisible) owner!.IsEnabled = true;
                // Detach is guarded separately so its failure cannot mask the original Show
                // exception rethrown below.
                try { vm.Detach(); } catch (Exception ex) { Log.Debug(ex, "Publish dialog detach after a failed show"); }
                throw;
            }
        }
    }
}
