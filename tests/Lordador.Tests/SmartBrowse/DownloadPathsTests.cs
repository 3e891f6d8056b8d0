/*
 * Checks the pure download helpers: where a family file or its documents folder lands under the
 * root, how the after-download mode is stored and read back, and how Revit year text is normalized
 * and compared.
 */
using SmartBrowse.UI.Logic.Cloud;

namespace Lordador.Tests.SmartBrowse;

public sealed class DownloadPathsTests
{
    [Fact]
    public void Families_land_under_their_owner_or_brand_with_safe_names()
    {
        var root = Path.Combine(Path.GetTempPath(), "dl");
        // An owner with a slash and a name with a colon and a trailing dot come out with
        // underscores and one .rfa. A name already ending in .rfa keeps a single extension. A
        // blank owner becomes Unknown.
        Assert.Equal(Path.Combine(root, "Community", "Ana_Lima", "Door_ 2.rfa"),
            DownloadPaths.FamilyPath(root, false, "Ana/Lima", "Door: 2."));
        Assert.Equal(Path.Combine(root, "Manufacturers", "Acme", "Valve.rfa"),
            DownloadPaths.FamilyPath(root, true, "Acme", "Valve.rfa"));
        Assert.Equal(Path.Combine(root, "Community", "Unknown", "Documents", "Valve"),
            DownloadPaths.DocumentsFolder(root, false, "  ", "Valve"));
    }

    [Theory]
    [InlineData("", "Acme", "Valve")]
    [InlineData("C:\\dl", "Acme", "")]
    public void No_root_or_no_name_gives_no_path(string root, string owner, string name)
    {
        // An empty root or an empty family name makes both helpers return an empty string rather
        // than a partial path.
        Assert.Equal(string.Empty, DownloadPaths.FamilyPath(root, true, owner, name));
        Assert.Equal(string.Empty, DownloadPaths.DocumentsFolder(root, true, owner, name));
    }

    [Theory]
    [InlineData(" SAVE ", AfterDownloadMode.Save)]
    [InlineData(null, AfterDownloadMode.Load)]
    public void After_download_mode_round_trips_through_its_stored_value(string? stored, AfterDownloadMode mode)
    {
        // Parsing ignores case and surrounding spaces, null falls back to Load, and whatever
        // ModeValue writes parses back to the same mode.
        Assert.Equal(mode, DownloadPaths.ParseMode(stored));
        Assert.Equal(mode, DownloadPaths.ParseMode(DownloadPaths.ModeValue(mode)));
    }

    [Theory]
    [InlineData("Autodesk Revit 2024", "2025", "2024", true)]
    [InlineData("2026", "2025", "2026", false)]
    [InlineData("", "2025", "", true)]
    public void Revit_years_are_read_from_version_text_and_older_files_open_in_newer_revit(
        string family, string running, string normalized, bool compatible)
    {
        // In these rows, text containing a year reduces to that year, and a family newer than the
        // running year is incompatible. Empty text normalizes to empty yet still counts as
        // compatible.
        Assert.Equal(normalized, RevitYear.Normalize(family));
        Assert.Equal(compatible, RevitYear.IsCompatible(family, running));
    }
}
