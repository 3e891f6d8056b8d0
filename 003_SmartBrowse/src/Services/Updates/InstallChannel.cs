using System.Diagnostics.CodeAnalysis;

namespace SmartBrowse.Services.Updates;

/// <summary>
/// Install-channel classifier — detected once by assembly location and cached.
/// An install whose path holds an <c>\ApplicationPlugins\</c> segment
/// (case-insensitive) is a Store install; anything else is the site channel.
/// </summary>
public static class InstallChannel {
    private const string StoreMarker = @"\ApplicationPlugins\";

    private static readonly Lazy<UpdateChannel> _current = new(ResolveCurrent);

    public static UpdateChannel Current => _current.Value;

    public static UpdateChannel FromPath(string assemblyPath) {
        // An empty or null path counts as a site install, so detection failure never hides a site
        // update URL.
        if (string.IsNullOrEmpty(assemblyPath)) return UpdateChannel.Site;
        // Forward slashes are converted to backslashes first, so a path written with / still
        // matches the backslash marker.
        if (assemblyPath.Replace('/', '\\')
                .IndexOf(StoreMarker, StringComparison.OrdinalIgnoreCase) < 0)
            return UpdateChannel.Site;
        return UpdateChannel.Store;
    }

    private static UpdateChannel ResolveCurrent() {
        try {
            return FromPath(typeof(InstallChannel).Assembly.Location);
        } catch {
            return UpdateChannel.Site;
        }
    }
}
