using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Lordador.UI.Helpers;
using SmartBrowse.Services.Dialog;

namespace SmartBrowse.UI.Views.Shared;

/// <summary>
/// App-styled result for "Find duplicates": registered with ThemeManager once loaded and owned by
/// another visible window of the application when one exists.
/// </summary>
public partial class DuplicatesWindow : System.Windows.Window
{
    public DuplicatesWindow(IReadOnlyList<IDialogService.DuplicateGroupInfo> groups)
    {
        InitializeComponent();

        // A null list shows the empty label; each row shows the number of paths in its group as
        // the copy count.
        var rows = (groups ?? new List<IDialogService.DuplicateGroupInfo>())
            .Select(g => new Row
            {
                Name      = g.Name,
                Paths     = g.Paths,
                CountText = string.Format(LocalizationService.GetString("Dup_Copies"), g.Paths.Count),
            })
            .ToList();
        GroupsList.ItemsSource = rows;

        if (rows.Count == 0)
            EmptyLabel.Visibility = System.Windows.Visibility.Visible;

        // Picks the first other visible window of the app as owner; with none, the dialog centres
        // on the screen.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsVisible && !ReferenceEquals(w, this));
        // Owner must be set before the window is shown for CenterOwner to apply.
        if (owner is not null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Register with the theme manager once the window is loaded.
        Loaded += (_, _) =>
        {
            // A failure to register for theming is only traced, so the window still opens with its
            // default look.
            try { ThemeManager.Register(this); }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine($"[DuplicatesWindow] theme registration failed: {ex}"); }
        };
    }

    private sealed class Row
    {
        public string Name      { get; set; } = string.Empty;
        public IReadOnlyList<string> Paths { get; set; } = new List<string>();
        public string CountText { get; set; } = string.Empty;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // The borderless window has no native titlebar, so dragging the header
    // strip must move it explicitly.
    private void OnHeaderDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
