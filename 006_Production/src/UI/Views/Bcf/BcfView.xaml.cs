using System.Windows;
using System.Windows.Controls;
using Lordador.UI.Helpers;

namespace Production.UI.Views.Bcf;

/// <summary>The BCF section: the session's topic list with its filters, and the selected topic's viewpoints, conversation and decision panels.</summary>
public partial class BcfView : UserControl
{
    public BcfView()
    {
        InitializeComponent();
        Loaded += (_, _) => ThemeManager.Register(this);
    }
}
