using Lordador.Host;

namespace Lordador.Tests.Host;

/// <summary>DuplicateInstallDetector.Detect with an injected File.Exists. Roots are built with
/// Path.Combine so the probed paths match on any OS; the site root (two folders above a
/// backslash-normalised path) is only meaningful on Windows, so it is checked there alone.</summary>
public class DuplicateInstallDetectorTests
{
    private static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "pd");
    private static readonly string AppData = Path.Combine(Path.GetTempPath(), "ad");
    private static readonly string StoreBundle = Path.Combine(ProgramData, "Autodesk", "ApplicationPlugins", "Lordador.bundle");
    private static readonly string StoreHost = Path.Combine(StoreBundle, "Contents", "2027", "Lordador.Host.dll");
    private static readonly string SiteHost = Path.Combine(AppData, "Autodesk", "Revit", "Addins", "2027", "Lordador", "Lordador.Host.dll");

    private static DuplicateInstall Detect(string own, string year, params string[] existing) =>
        DuplicateInstallDetector.Detect(own, year, existing.Contains, ProgramData, AppData);

    [Fact]
    public void SiteCopyRunning_StorePackagePresent_IsDuplicate()
    {
        var package = Path.Combine(StoreBundle, "PackageContents.xml");
        var dup = Detect(SiteHost, "2027", package);
        Assert.NotNull(dup);
        Assert.False(dup.OwnIsStore);
        Assert.Equal(StoreBundle, dup.StoreLocation);
        if (OperatingSystem.IsWindows())
            Assert.Equal(Path.Combine(AppData, "Autodesk", "Revit", "Addins", "2027"), dup.SiteLocation);
    }

    [Fact]
    public void StoreCopyRunning_SiteAddinOfThatYearPresent_IsDuplicate()
    {
        var siteAddin = Path.Combine(ProgramData, "Autodesk", "Revit", "Addins", "2027", "Lordador.addin");
        var dup = Detect(StoreHost, "2027", siteAddin);
        Assert.NotNull(dup);
        Assert.True(dup.OwnIsStore);
        Assert.Equal(StoreBundle.Replace('/', '\\'), dup.StoreLocation);
        Assert.Equal(Path.GetDirectoryName(siteAddin), dup.SiteLocation);
    }

    [Theory]
    [InlineData("site", "2027")]      // no store package anywhere
    [InlineData("store", "2027")]     // no site add-in anywhere
    [InlineData("store", "")]         // store copy without a year cannot build the site path
    public void OneChannelOnly_IsNoDuplicate(string running, string year)
    {
        var own = running == "store" ? StoreHost : SiteHost;
        // The other year's site add-in and the running copy itself do not count.
        var otherYear = Path.Combine(AppData, "Autodesk", "Revit", "Addins", "2026", "Lordador.addin");
        Assert.Null(Detect(own, year, otherYear, own));
    }

    [Fact]
    public void ThrowingProbe_CountsAsAbsent_AndTheNextCandidateIsUsed()
    {
        var userAddin = Path.Combine(AppData, "Autodesk", "Revit", "Addins", "2027", "Lordador.addin");
        var dup = DuplicateInstallDetector.Detect(StoreHost, "2027",
            p => p == userAddin ? throw new UnauthorizedAccessException() : p.StartsWith(ProgramData),
            ProgramData, AppData);
        Assert.NotNull(dup);
        Assert.Equal(Path.Combine(ProgramData, "Autodesk", "Revit", "Addins", "2027"), dup.SiteLocation);
    }
}
