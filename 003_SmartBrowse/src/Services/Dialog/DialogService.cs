/*
 * Opens modal dialogs and system file and folder pickers, and turns their outcomes into plain
 * return values. Each custom dialog gets its own view model and then goes through ShowModal.
 * ShowModal applies the theme, drains pending dispatcher work and sets the owner to the active
 * browser window, or else the process main window, before ShowDialog blocks. Callers read
 * DialogResult after the dialog closes, and anything other than true becomes null, false or
 * Cancel. The folder picker tries a native picker first and falls back to the WPF OpenFolderDialog
 * if that throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.ViewModels.Shared;
using SmartBrowse.Views.Dialogs;
using Lordador.UI.Helpers;

namespace SmartBrowse.Services.Dialog;

/// <summary>
/// Modal dialog factory for the Family Browser.
/// Each dialog is themed via ThemeManager.Register before it is shown, then
/// parented to the active browser window or the Revit main window.
/// </summary>
public sealed class DialogService : IDialogService
{
    // -------------------------------------------------------------------------
    // Rename dialog
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public string? ShowRenameDialog(
        string currentName,
        IEnumerable<string> siblingNames)
    {
        var vm = new RenameTypeDialogViewModel(currentName, siblingNames);
        var dlg = new RenameTypeDialog { DataContext = vm };
        ShowModal(dlg);

        // Closing the window or cancelling leaves DialogResult null or false, and both give null.
        // The name is trimmed, so an entry of "  Wall A " returns "Wall A".
        return dlg.DialogResult == true ? vm.NewName.Trim() : null;
    }

    // -------------------------------------------------------------------------
    // Delete confirmation
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public bool ShowDeleteConfirmation(string typeName)
    {
        var vm = new DeleteConfirmationDialogViewModel(typeName);
        var dlg = new DeleteConfirmationDialog { DataContext = vm };
        ShowModal(dlg);

        return dlg.DialogResult == true;
    }

    // -------------------------------------------------------------------------
    // Generic confirm / folder delete / info
    // -------------------------------------------------------------------------

    /// <inheritdoc />
    public bool ShowConfirm(string title, string message)
    {
        var vm = new ConfirmDialogViewModel(title, message);
        var dlg = new ConfirmDialog { DataContext = vm };
        ShowModal(dlg);
        return dlg.DialogResult == true;
    }

    /// <inheritdoc />
    public FolderDeleteChoice ShowFolderDelete(string folderName, int familyCount)
    {
        var vm = new DeleteFolderDialogViewModel(folderName, familyCount);
        var dlg = new DeleteFolderDialog { DataContext = vm };
        ShowModal(dlg);

        if (dlg.DialogResult != true) return FolderDeleteChoice.Cancel;
        // Confirming with DeleteContents set deletes the families, and confirming without it moves
        // them. Any other way of closing the dialog is Cancel.
        return dlg.DeleteContents ? FolderDeleteChoice.DeleteFamilies : FolderDeleteChoice.MoveFamilies;
    }

    /// <inheritdoc />
    public void ShowError(string title, string message)
    {
        var vm = new ErrorDialogViewModel(title, message);
        var dlg = new Views.Dialogs.ErrorDialog { DataContext = vm };
        ShowModal(dlg);
    }

    /// <inheritdoc />
    public void ShowInfo(string title, string message) => ShowError(title, message); // Info is same window style

    /// <inheritdoc />
    public IReadOnlyList<long>? ShowPurgeDialog(IReadOnlyList<LoadedFamilyRecord> families)
    {
        var vm = new PurgeUnusedDialogViewModel(families);
        var dlg = new PurgeUnusedDialog { DataContext = vm };
        ShowModal(dlg);
        // SelectedIds is read from the view model only after a confirmed close; a cancelled dialog
        // returns null.
        return dlg.DialogResult == true ? vm.SelectedIds : null;
    }

    /// <inheritdoc />
    public void ShowDuplicates(IReadOnlyList<IDialogService.DuplicateGroupInfo> groups)
    {
        // The window receives the groups directly, with no view model, and its result is not read.
        var dlg = new UI.Views.Shared.DuplicatesWindow(groups);
        ShowModal(dlg);
    }

    /// <inheritdoc />
    public string? ShowFolderPicker(string title)
    {
        try
        {
            // Parent to the active browser window when there is one; otherwise to Revit.
            var owner   = Infrastructure.BrowserWindowManager.GetActive();
            var hWndPtr = owner != null
                ? new WindowInteropHelper(owner).Handle
                : System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

            return NativeFolderPicker.Pick(title, hWndPtr);
        }
        catch
        {
            // If the native picker or the handle lookup throws, the WPF dialog is used instead,
            // and no owner is set on it.
            return FallbackFolderPicker(title);
        }
    }

    private static string? FallbackFolderPicker(string title)
    {
        var ofd = new OpenFolderDialog { Title = title };
        return ofd.ShowDialog() == true ? ofd.FolderName : null;
    }

    /// <inheritdoc />
    public string? ShowOpenFilePicker(string title, string filter)
    {
        var ofd = new OpenFileDialog
        {
            Title            = title,
            Filter           = filter,
            CheckFileExists  = true,
            CheckPathExists  = true,
            Multiselect      = false
        };
        // Only one file can be chosen, and both existence checks let the dialog reject paths that
        // do not exist before it returns.
        return ofd.ShowDialog() == true ? ofd.FileName : null;
    }

    /// <inheritdoc />
    public string? ShowSaveFilePath(string suggestedName, string filter, string defaultExt)
    {
        var sfd = new SaveFileDialog
        {
            FileName   = suggestedName,
            Filter     = filter,
            DefaultExt = defaultExt,
            AddExtension = true
        };
        // With AddExtension and DefaultExt set, a typed name without an extension gets defaultExt
        // appended.
        return sfd.ShowDialog() == true ? sfd.FileName : null;
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static void ShowModal(Window dlg)
    {
        // Apply the theme before the first show.
        ThemeManager.Register(dlg);

        // Let pending dispatcher work run before the modal loop starts.
        FlushDispatcher();

        // ShowInTaskbar is false so the modal dialog does not get its own taskbar entry.
        dlg.ShowActivated = true;
        dlg.ShowInTaskbar = false;

        // Parent to the active browser window when there is one; otherwise to the Revit main window.
        var assetBrowserOwner = SmartBrowse.Infrastructure.BrowserWindowManager.GetActive();
        if (assetBrowserOwner != null)
        {
            dlg.Owner = assetBrowserOwner;
        }
        else
        {
            // With no WPF window to own the dialog, the owner is set through the Win32 handle.
            // EnsureHandle creates that handle before the dialog is shown, so the native owner can
            // be assigned.
            var helper = new WindowInteropHelper(dlg);
            helper.EnsureHandle();
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
        }

        dlg.ShowDialog();
    }

    /// <summary>
    /// Flushes pending dispatcher events at background priority before entering a modal
    /// ShowDialog.
    /// </summary>
    private static void FlushDispatcher()
    {
        // Queues a Background-priority callback that ends the nested frame. PushFrame then runs
        // the message loop until that callback fires, so work already queued at higher priorities
        // is processed first.
        var frame = new DispatcherFrame();
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => frame.Continue = false));
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }
}
