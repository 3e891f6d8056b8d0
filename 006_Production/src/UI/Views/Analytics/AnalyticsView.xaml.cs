/*
 * Hosts the analytics view and hands it to the theme manager once it has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Lordador.UI.Helpers;

namespace Production.UI.Views.Analytics;

public partial class AnalyticsView : UserControl
{
    public AnalyticsView()
    {
        InitializeComponent();

        Loaded += (_, _) => ThemeManager.Register(this);
    }
}
