using System;
using System.IO;

namespace Lordador.Host
{
    /// <summary>Installing Lordador once from the Autodesk App Store and once
    /// with the site installer leaves two copies of Lordador.addin, and Revit
    /// loads only one of them. The host detects the pair by file layout: a
    /// running bundle below an ApplicationPlugins tree is the App Store
    /// channel, and a second Lordador file is looked for at the other
    /// channel's canonical location.</summary>
    internal sealed class DuplicateInstall
    {
        public DuplicateInstall(bool ownIsStore, string storeLocation, string siteLocation)
        {
            OwnIsStore = ownIsStore;
            StoreLocation = storeLocation;
            SiteLocation = siteLocation;
        }

        public bool OwnIsStore { get; }
        /// <summary>Root of the App Store (.bundle) install.</summary>
        public string StoreLocation { get; }
        /// <summary>Root of the site installer (MSI) install.</summary>
        public string SiteLocation { get; }
    }

    internal static class DuplicateInstallDetector
    {
        /// <summary>
        /// Backslashes only; Detect normalises '/' to '\' before matching.
        /// </summary>
        private const string StoreMarker = @"\ApplicationPlugins\";
        private const string BundleFolder = "Lordador.bundle";
        private const string AddinFile = "Lordador.addin";

        /// <param name="ownPath">Full path of the running Lordador.Host.dll.</param>
        /// <param name="year">Running Revit year, e.g. "2027"; may be empty.</param>
        /// <param name="fileExists">File.Exists, injectable for tests.</param>
        /// <param name="programData">Common app data folder (may be empty).</param>
        /// <param name="appData">Per-user roaming app data folder (may be empty).</param>
        /// <returns>The duplicate, or null when only one channel (or neither
        /// canonical path) is present.</returns>
        public static DuplicateInstall Detect(string ownPath, string year,
            Func<string, bool> fileExists, string programData, string appData)
        {
            try
            {
                // A null probe or an empty path means nothing can be checked, so no duplicate is
                // reported.
                if (string.IsNullOrEmpty(ownPath) || fileExists == null) return null;
                var own = ownPath.Replace('/', '\\');

                // The running copy decides the channel, not the year: a host
                // sitting in an ApplicationPlugins tree is the App Store
                // channel by definition.
                if (own.IndexOf(StoreMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Without a year the site add-in path can't be built, e.g.
                    // Addins\2027\Lordador.addin.
                    if (string.IsNullOrEmpty(year)) return null;
                    var siteAddin = FirstExisting(fileExists,
                        AddinPath(appData, year), AddinPath(programData, year));
                    if (siteAddin == null) return null;
                    return new DuplicateInstall(true,
                        StoreRoot(own), SafeDirectory(siteAddin));
                }

                var storePackage = FirstExisting(fileExists,
                    PackageContentsPath(programData), PackageContentsPath(appData));
                if (storePackage == null) return null;
                return new DuplicateInstall(false,
                    SafeDirectory(storePackage), SiteRoot(own));
            }
            catch { return null; }
        }

        internal static string AddinPath(string root, string year)
        {
            if (string.IsNullOrEmpty(root)) return null;
            // year may be null here only if a caller skips Detect's check; Detect always passes a
            // non-empty year.
            return Path.Combine(root, "Autodesk", "Revit", "Addins", year, AddinFile);
        }

        internal static string PackageContentsPath(string root)
        {
            if (string.IsNullOrEmpty(root)) return null;
            return Path.Combine(root, "Autodesk", "ApplicationPlugins",
                BundleFolder, "PackageContents.xml");
        }

        private static string FirstExisting(Func<string, bool> fileExists,
            params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrEmpty(candidate)) continue;
                bool exists;
                // A throwing probe counts as absent so one bad path doesn't abort the search.
                try { exists = fileExists(candidate); } catch { exists = false; }
                if (exists) return candidate;
            }
            return null;
        }

        private static string StoreRoot(string own)
        {
            var index = own.IndexOf(BundleFolder, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return SafeDirectory(own);
            // Cuts just after the bundle folder, e.g.
            // C:\ProgramData\Autodesk\ApplicationPlugins\Lordador.bundle\Contents\x.dll gives
            // ...\Lordador.bundle.
            return own.Substring(0, index + BundleFolder.Length);
        }

        private static string SiteRoot(string own)
        {
            // Two levels up from the dll, e.g. ...\Addins\2027\Lordador\Lordador.Host.dll gives
            // ...\Addins\2027.
            var addinsDir = SafeDirectory(own);
            var addinsRoot = SafeDirectory(addinsDir);
            if (!string.IsNullOrEmpty(addinsRoot)) return addinsRoot;
            return addinsDir;
        }

        private static string SafeDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Falls back to the input for roots and invalid paths rather than null or an
            // exception.
            try { return Path.GetDirectoryName(path) ?? path; } catch { return path; }
        }
    }
}
