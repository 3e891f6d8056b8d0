using System.Windows;
using System.Windows.Controls;
using Serilog;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Views.Shared.Cloud;

public partial class CloudFamilyDetailPanel : UserControl
{
    public CloudFamilyDetailPanel()
    {
        InitializeComponent();
        SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");
        // Theme registration waits for Loaded, so brushes follow theme flips once the panel is in
        // the tree.
        CloudViewScope.Attach(this);
    }
}

/// <summary>
/// Keeps a cloud user control's brushes live when the theme flips by registering the control with
/// the theme manager once it has loaded. Harmless inside a window that is already registered.
/// </summary>
internal static class CloudViewScope
{
    /// <summary>
    /// Null is ignored. Each Loaded re-registers, so a control unloaded and loaded again registers
    /// again.
    /// </summary>
    public static void Attach(System.Windows.Controls.UserControl view)
    {
        if (view is null) return;
        view.Loaded += (_, _) =>
        {
            // Failure here only loses live theme updates, so it is logged at debug and the view
            // still shows.
            try { ThemeManager.Register(view); }
            catch (System.Exception ex) { Log.Debug(ex, "{View} theme scope", view.GetType().Name); }
        };
    }
}
