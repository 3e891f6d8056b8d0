using System.Windows.Controls;

namespace Production.UI.Views.Bcf;

/// <summary>The decision panel of the selected topic: status, priority, assignee, author, resolve and delete.</summary>
public partial class DecisionPanel : UserControl
{
    public DecisionPanel()
    {
        InitializeComponent();
    }
}
