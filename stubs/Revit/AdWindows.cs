// Stand-in for Revit's AdWindows.dll (Autodesk.Windows, Autodesk.Internal.InfoCenter) and for the
// Nice3point.Revit.Toolkit package: only the members the suite calls. Not Autodesk's code.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
        public static InfoCenterPaletteManager InfoCenterPaletteManager { get; } = new InfoCenterPaletteManager();
    }

    public partial class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new();
    }

    public partial class RibbonTab
    {
        public string Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new();
    }

    public partial class RibbonPanelSource
    {
        public string Title { get; set; }
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public System.Windows.Media.Brush CustomPanelTitleBarBackground { get; set; }
    }

    /// <summary>Writes each balloon shown to the console.</summary>
    public partial class InfoCenterPaletteManager
    {
        public void ShowBalloon(Autodesk.Internal.InfoCenter.ResultItem item)
        {
            Console.WriteLine($"[InfoCenter] {item.Category}: {item.Title} ({item.Uri})");
        }
    }
}

namespace Autodesk.Internal.InfoCenter
{
    public partial class ResultItem
    {
        public string Category { get; set; }
        public string Title { get; set; }
        public string TooltipText { get; set; }
        public Uri Uri { get; set; }
        public bool IsNew { get; set; }
        public event EventHandler<ResultClickEventArgs> ResultClicked;
    }

    public partial class ResultClickEventArgs : EventArgs { }
}

namespace Nice3point.Revit.Toolkit.External
{
    /// <summary>The toolkit's command base: Revit's Execute runs the parameterless Execute().</summary>
    public abstract partial class ExternalCommand : IExternalCommand
    {
        public abstract void Execute();

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Execute();
            return Result.Succeeded;
        }
    }
}
