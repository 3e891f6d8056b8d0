// Stand-in for Revit's AdWindows.dll (Autodesk.Windows, Autodesk.Internal.InfoCenter) and for the
// Nice3point.Revit.Toolkit package: only the members the suite calls. Not Autodesk's code.
using Autodesk.Revit.Attributes;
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
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id || t.Title == id);
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }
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
        public System.Windows.Media.Brush CustomPanelBackground { get; set; }
    }

    /// <summary>Records the balloons shown and writes each to the console.</summary>
    public partial class InfoCenterPaletteManager
    {
        public List<Autodesk.Internal.InfoCenter.ResultItem> Balloons { get; } = new();
        public void ShowBalloon(Autodesk.Internal.InfoCenter.ResultItem item)
        {
            Balloons.Add(item);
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
        public bool IsFavorite { get; set; }
        public event EventHandler<ResultClickEventArgs> ResultClicked;
        /// <summary>Stand-in: a click on the balloon.</summary>
        public void Click() => ResultClicked?.Invoke(this, new ResultClickEventArgs());
    }

    public partial class ResultClickEventArgs : EventArgs { }
}

namespace Nice3point.Revit.Toolkit.External
{
    /// <summary>The toolkit's command base: Execute() with the command data kept in properties.</summary>
    public abstract partial class ExternalCommand : IExternalCommand
    {
        public ExternalCommandData ExternalCommandData { get; private set; }
        public UIApplication UiApplication => ExternalCommandData?.Application;
        public UIDocument UiDocument => UiApplication?.ActiveUIDocument;
        public Document Document => UiDocument?.Document;
        public Autodesk.Revit.ApplicationServices.Application Application => UiApplication?.Application;
        public string ErrorMessage { get; set; } = "";
        public ElementSet ElementSet { get; private set; }
        public Result Result { get; set; } = Result.Succeeded;

        public abstract void Execute();

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ExternalCommandData = commandData;
            ElementSet = elements;
            Execute();
            message = ErrorMessage;
            return Result;
        }
    }
}
