/*
 * Static helpers for the SmartBrowse UI: one shortens a path for display, and two show standard
 * Windows dialogs that return the chosen .rvt file or folder, or null when the user cancels.
 */
using Autodesk.Revit.UI;

namespace SmartBrowse.Helpers
{
    /// <summary>Small path/string utilities used by the SmartBrowse ViewModels.</summary>
    public static class PathHelper
    {
        /// <summary>Shortens a path for display.</summary>
        public static string Shorten(string path, int maxLen = 48)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= maxLen) return path;
            var parts = path.Split(System.IO.Path.DirectorySeparatorChar);
            // With two or fewer segments there is no middle to drop, so only the last maxLen
            // characters are kept.
            if (parts.Length <= 2) return path.Substring(path.Length - maxLen);
            // Keeps the root, the parent folder and the file name. For example,
            // C:\lib\walls\ext\w.rfa becomes C:\...\ext\w.rfa.
            return $"{parts[0]}\\...\\{parts[parts.Length - 2]}\\{parts[parts.Length - 1]}";
        }

        /// <summary>Opens a file picker for a Revit project file (.rvt).</summary>
        public static string PickRvtFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Revit project file",
                Filter = "Revit Project (*.rvt)|*.rvt",
            };
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>Opens a folder picker built on a SaveFileDialog.</summary>
        public static string PickFolder(string title = "Select library folder")
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                FileName = "[Select folder]",
                Filter = "Folders|",
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                OverwritePrompt = false,
            };
            // FileName holds the placeholder name inside the folder the user browsed to, so its
            // directory part is the chosen folder.
            return dlg.ShowDialog() == true
                ? System.IO.Path.GetDirectoryName(dlg.FileName)
                : null;
        }
    }
}
