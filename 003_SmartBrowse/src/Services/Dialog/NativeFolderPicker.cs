/*
 * Shows the Windows shell folder-picking dialog through COM interop and returns the chosen
 * file-system path. Show creates the dialog, adds the folder-only, file-system and path-must-exist
 * flags to its current options, runs it modal to the owner window and converts the picked shell
 * item to a path. The dialog, the item and the path buffer are each released in a finally block,
 * so they are freed on return and on exceptions alike. Pick and PickTree run the same dialog.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartBrowse.Services.Dialog;

/// <summary>
/// The Windows folder picker (IFileOpenDialog with FOS_PICKFOLDERS), parented to a native window.
/// Returns null when the user cancels; throws when the dialog cannot be created, so callers fall
/// back to the managed dialog.
/// </summary>
public static class NativeFolderPicker
{
    private const uint FOS_PICKFOLDERS = 0x00000020;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint FOS_PATHMUSTEXIST = 0x00000800;
    /// <summary>
    /// The HRESULT the dialog returns when the user dismisses it without choosing.
    /// </summary>
    private const int ERROR_CANCELLED = unchecked((int)0x800704C7);
    /// <summary>
    /// Asks GetDisplayName for a file-system path rather than a display label.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    public static string? Pick(string title, IntPtr owner) => Show(title, owner);

    /// <summary>Picks the root folder of a tree to import (the same dialog; the caller walks the tree).</summary>
    public static string? PickTree(string title, IntPtr owner) => Show(title, owner);

    private static string? Show(string title, IntPtr owner)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialogCoClass();
        try
        {
            dialog.GetOptions(out var options);
            // The flags are OR'd onto the existing options so the dialog's defaults stay in place.
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
            if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);

            // Show is PreserveSig, so its HRESULT comes back as a value: cancel gives null, any
            // other non-zero code is thrown.
            int hr = dialog.Show(owner);
            if (hr == ERROR_CANCELLED) return null;
            if (hr != 0) Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out var item);
            try
            {
                // The shell allocates the path string; it is copied into a managed string before
                // the buffer is freed with FreeCoTaskMem.
                item.GetDisplayName(SIGDN_FILESYSPATH, out var pszPath);
                try { return Marshal.PtrToStringUni(pszPath); }
                finally { Marshal.FreeCoTaskMem(pszPath); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Instantiating this ComImport class with new creates the shell's FileOpenDialog COM object.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogCoClass { }

    /// <summary>
    /// Calls bind by vtable slot, so these members must stay in exactly this order; reordering or
    /// removing one makes later calls hit the wrong method.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
        void AddPlace(IShellItem psi, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr pFilter);
        void GetResults(out IntPtr ppenum);
        void GetSelectedItems(out IntPtr ppsai);
    }

    /// <summary>
    /// Same slot-order rule as above: GetDisplayName must remain the third method.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }
}
