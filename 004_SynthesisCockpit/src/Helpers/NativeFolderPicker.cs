using System;
using Microsoft.Win32;

namespace SynthesisCockpit.Helpers;

/// <summary>The Windows folder picker; null when the user cancels.</summary>
public static class NativeFolderPicker
{
    /// <param name="owner">Native owner window; the dialog is modal to the active window.</param>
    public static string? Pick(string title, IntPtr owner)
    {
        var dlg = new OpenFolderDialog { Title = title, Multiselect = false };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }
}
