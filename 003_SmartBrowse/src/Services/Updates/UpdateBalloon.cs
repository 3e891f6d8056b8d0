using Autodesk.Internal.InfoCenter;
using Autodesk.Windows;
using Lordador.UI.Helpers;
using Serilog;

namespace SmartBrowse.Services.Updates;

/// <summary>
/// The Revit InfoCenter balloon one-way notifier: a balloon whose click only
/// OPENS the release notes page. Never a silent download, never a blocking
/// dialog. Any failure returns false so the caller can fall back to the
/// About-tab line.
/// </summary>
public static class UpdateBalloon {
    public static bool Show(UpdateInfo info) {
        // Each false return here lets the caller show the About-tab line instead.
        if (info == null) return false;
        // One-way notifier: the url is the release notes page, and any
        // non-http(s) value is rejected at the UI boundary (defense in depth).
        if (!Uri.TryCreate(info.NotesUrl, UriKind.Absolute, out Uri? notesUri)
            || (notesUri.Scheme != Uri.UriSchemeHttp && notesUri.Scheme != Uri.UriSchemeHttps)) {
            Log.Debug("Update balloon skipped: notes URL is not http(s) ({NotesUrl})",
                info.NotesUrl);
            return false;
        }
        try {
            var item = new ResultItem {
                Category = Localizer.Instance["Update_BalloonCategory"],
                Title = string.Format(Localizer.Instance["Update_BalloonTitle"], info.Version),
                TooltipText = Localizer.Instance["Update_BalloonTip"],
                // Opens the RELEASE NOTES page in the browser — a
                // user-initiated open, never a download.
                Uri = notesUri,
                IsNew = true
            };
            // The handler is static and holds no reference to the item, so a shown balloon keeps
            // nothing else alive.
            item.ResultClicked += OnClicked;
            ComponentManager.InfoCenterPaletteManager.ShowBalloon(item);
            return true;
        } catch (Exception e) {
            Log.Debug(e, "InfoCenter balloon unavailable — falling back to the About tab line");
            return false;
        }
    }

    private static void OnClicked(object? sender, ResultClickEventArgs e) {
        try {
            // The URL is taken from the clicked item rather than captured, so one handler serves
            // every balloon.
            if (sender is not ResultItem { Uri: { } uri }) return;
            // Defense in depth despite the Show gate — this layer opens a
            // browser, so re-check before any handoff.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            // UseShellExecute is required on .NET Core and later to open a URL in the default
            // browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        } catch (Exception ex) {
            Log.Warning(ex, "Opening the release notes failed");
        }
    }
}
