/*
 * Builds the projects panel from its XAML and registers it with the theme manager each time it
 * loads.
 */
using System.Windows;
using System.Windows.Controls;
using Lordador.UI.Helpers;

namespace Production.UI.Views.Projects;

/// <summary>
/// The projects workflow panel.
/// </summary>
public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeManager.Register(this);
    }
}
