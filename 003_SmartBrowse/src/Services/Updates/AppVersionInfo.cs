using System.Diagnostics.CodeAnalysis;

namespace SmartBrowse.Services.Updates;

/// <summary>
/// Installed-version reader — the assembly Version is the single source of
/// truth.
/// </summary>
public static class AppVersionInfo {
    /// <summary>
    /// Read once per process; a failure becomes 0.0.0, which makes any valid release look newer.
    /// </summary>
    private static readonly Version _installed = Read();

    public static Version Installed => _installed;

    /// <summary>
    /// Normalizes to Major.Minor.Build, with any missing component read as 0.
    /// </summary>
    public static Version Normalize(Version v) {
        // Missing components in System.Version are -1, so 1.2 normalizes to 1.2.0. The Revision
        // component is always dropped.
        if (v == null) return new Version(0, 0, 0);
        return new Version(
            v.Major < 0 ? 0 : v.Major,
            v.Minor < 0 ? 0 : v.Minor,
            v.Build < 0 ? 0 : v.Build);
    }

    private static Version Read() {
        try {
            return Normalize(typeof(AppVersionInfo).Assembly.GetName().Version!);
        } catch {
            return new Version(0, 0, 0);
        }
    }
}
