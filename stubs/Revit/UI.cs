// Stand-in for Revit's API (RevitAPIUI.dll, Autodesk.Revit.UI): the UI application, documents and
// views, commands, external events (run at once by Raise), TaskDialog (written to the console and
// recorded) and ribbon objects that record what was created. Not Autodesk's code.
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        private readonly List<UIDocument> _open = new();

        /// <summary>Stand-in: the UI application the start program (or a test) runs; external events run against it.</summary>
        public static UIApplication Current { get; set; }

        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// Zero unless set, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Stand-in: makes an (in-memory) document the active one, raising ViewActivated.</summary>
        public UIDocument Activate(Document doc)
        {
            Application.OpenDocument(doc);
            var uidoc = _open.FirstOrDefault(u => u.Document == doc) ?? new UIDocument(doc);
            if (!_open.Contains(uidoc)) _open.Add(uidoc);
            ActiveUIDocument = uidoc;
            if (doc.ActiveView == null) doc.ActiveView = doc.AddElement(new View { Name = "Level 1", ViewType = ViewType.FloorPlan });
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(doc.ActiveView, doc));
            return uidoc;
        }

        public UIDocument OpenAndActivateDocument(string path)
        {
            var existing = _open.FirstOrDefault(u => string.Equals(u.Document.PathName, path, StringComparison.OrdinalIgnoreCase));
            return existing != null ? Activate(existing.Document) : Activate(Application.OpenDocumentFile(path));
        }
        /// <summary>
        /// The open options and detachAndPrompt are ignored, so there is no detaching or auditing
        /// as Revit would do; only the path is used.
        /// </summary>
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) =>
            OpenAndActivateDocument(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));

        /// <summary>
        /// True for any id from LookupCommandId once a document is active, with no check that the
        /// command exists or may be posted, unlike Revit.
        /// </summary>
        public bool CanPostCommand(RevitCommandId id) => id != null && ActiveUIDocument != null;
        /// <summary>Stand-in: Revit's own commands are not part of the stand-in, so nothing runs.</summary>
        public void PostCommand(RevitCommandId id) { }
    }

    public partial class UIDocument
    {
        private readonly List<UIView> _views = new();
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        // Stand-in: there is no screen, so showing and refreshing change nothing.
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(Element element) { }
        public void RefreshActiveView() { }
        /// <summary>Stand-in: places one instance of the type at the origin (Revit lets the user click, then Esc ends it).</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol symbol)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The family symbol is not active.");
            using var tx = new Transaction(Document, "Place instance");
            tx.Start();
            Document.AddElement(new FamilyInstance { Name = symbol.Name, Symbol = symbol, Category = symbol.Category, Location = new LocationPoint(XYZ.Zero) });
            tx.Commit();
        }
        public IList<UIView> GetOpenUIViews()
        {
            // Only the current active view is added, once per view id, so the list holds every
            // view that was active during a call; Revit lists the view windows actually open.
            if (ActiveView != null && _views.All(v => v.ViewId != ActiveView.Id)) _views.Add(new UIView(ActiveView.Id));
            return _views.ToList();
        }
    }

    public partial class UIView
    {
        /// <summary>
        /// A fixed starting rectangle from (-50, -50) to (50, 50), rather than the real window
        /// corners Revit reports, until ZoomAndCenterRectangle replaces it.
        /// </summary>
        private XYZ _min = new XYZ(-50, -50, 0), _max = new XYZ(50, 50, 0);
        public UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { _min, _max };
        public void ZoomAndCenterRectangle(XYZ corner1, XYZ corner2) { _min = corner1; _max = corner2; }
    }

    public partial class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Any non-empty name yields an id, whereas Revit's LookupCommandId returns null for a name
        /// that matches no command.
        /// </summary>
        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
        public override string ToString() => Name;
    }

    // ---- external events ----
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2 }

    /// <summary>Raise runs the handler at once (on the raising thread, one handler at a time)
    /// against UIApplication.Current; with no current application yet the call waits in a queue
    /// until RunPending.</summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly Queue<ExternalEvent> _pending = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Exceptions.ArgumentNullException("handler"));
        public bool IsPending { get; private set; }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            var app = UIApplication.Current;
            if (app == null)
            {
                if (IsPending) return ExternalEventRequest.Pending;
                IsPending = true;
                lock (_pending) _pending.Enqueue(this);
                return ExternalEventRequest.Accepted;
            }
            Run(app);
            return ExternalEventRequest.Accepted;
        }

        private void Run(UIApplication app)
        {
            IsPending = false;
            // One handler at a time, as on Revit's single UI thread.
            lock (_pending)
            try { _handler.Execute(app); }
            catch (Exception ex) { Console.Error.WriteLine($"[Revit] External event '{SafeName()}' threw {ex.GetType().Name}: {ex.Message}"); }
        }
        private string SafeName() { try { return _handler.GetName(); } catch { return _handler.GetType().Name; } }

        /// <summary>Stand-in: runs the events raised before there was a current UI application.</summary>
        public static int RunPending(UIApplication app)
        {
            int n = 0;
            while (true)
            {
                ExternalEvent ev;
                lock (_pending) { if (_pending.Count == 0) return n; ev = _pending.Dequeue(); }
                if (ev._disposed) continue;
                ev.Run(app);
                n++;
            }
        }
        public void Dispose() => _disposed = true;
    }

    // ---- TaskDialog ----
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8 }
    public enum TaskDialogIcon { TaskDialogIconNone = 0, TaskDialogIconWarning = 1 }

    /// <summary>Writes the dialog to the console, records it, and answers the default button
    /// (or the one queued in NextResults by the start program or a test).</summary>
    public partial class TaskDialog
    {
        /// <summary>Stand-in: every dialog shown, in order.</summary>
        public static List<TaskDialog> Shown { get; } = new();
        /// <summary>Stand-in: answers the next dialogs give; empty means the default button.</summary>
        public static Queue<TaskDialogResult> NextResults { get; } = new();
        /// <summary>Stand-in: where dialogs are written (the console unless changed).</summary>
        public static TextWriter Output { get; set; }

        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public bool TitleAutoPrefix { get; set; } = true;
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();

        public TaskDialogResult Show()
        {
            var result = NextResults.Count > 0 ? NextResults.Dequeue() : DefaultResult();
            lock (Shown) Shown.Add(this);
            var w = Output ?? Console.Out;
            w.WriteLine($"[TaskDialog] {Title}");
            foreach (var part in new[] { MainInstruction, MainContent, ExpandedContent })
                if (!string.IsNullOrEmpty(part)) w.WriteLine("    " + part.Replace("\n", "\n    "));
            w.WriteLine($"    -> {result}");
            return result;
        }

        private TaskDialogResult DefaultResult()
        {
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            foreach (var (b, r) in new[] { (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                         (TaskDialogCommonButtons.Close, TaskDialogResult.Close), (TaskDialogCommonButtons.No, TaskDialogResult.No),
                         (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel) })
                if (CommonButtons.HasFlag(b)) return r;
            return TaskDialogResult.Close;
        }
    }

    // ---- ribbon ----
    /// <summary>The program as an add-in sees it during OnStartup. Records the tabs and panels made.</summary>
    public partial class UIControlledApplication
    {
        private readonly UIApplication _ui;
        public UIControlledApplication(UIApplication uiApplication)
        {
            _ui = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
        }
        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        { add => _ui.ViewActivated += value; remove => _ui.ViewActivated -= value; }

        /// <summary>Stand-in: tab names made, in order.</summary>
        public List<string> RibbonTabs { get; } = new();
        /// <summary>Stand-in: panels made, in order.</summary>
        public List<RibbonPanel> RibbonPanels { get; } = new();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Exceptions.ArgumentException("tabName is empty.");
            if (RibbonTabs.Contains(tabName)) throw new Exceptions.ArgumentException("A tab with this name already exists.");
            RibbonTabs.Add(tabName);
            Windows.ComponentManager.Ribbon.Tabs.Add(new Windows.RibbonTab { Title = tabName });
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!RibbonTabs.Contains(tabName)) throw new Exceptions.ArgumentException("No tab named " + tabName + ".");
            if (RibbonPanels.Any(p => p.TabName == tabName && p.Name == panelName))
                throw new Exceptions.ArgumentException("A panel with this name already exists on the tab.");
            var panel = new RibbonPanel(tabName, panelName);
            RibbonPanels.Add(panel);
            var tab = Windows.ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Title == tabName);
            tab?.Panels.Add(new Windows.RibbonPanel { Source = new Windows.RibbonPanelSource { Title = panelName } });
            return panel;
        }
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }
        public string TabName { get; }
        public string Name { get; }
        /// <summary>Stand-in: the items on the panel, in order.</summary>
        public List<RibbonItem> Items { get; } = new();

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (Items.Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("An item with this name already exists on the panel.");
            // Only PushButtonData is accepted; Revit's AddItem also takes other item data such as
            // pulldown and split buttons.
            RibbonItem item = data is PushButtonData p ? new PushButton(p) : throw new Exceptions.ArgumentException("Unsupported item data.");
            Items.Add(item);
            return item;
        }
        public IList<RibbonItem> GetItems() => Items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public partial class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text) : base(name) { Text = text; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; }
        public string Name { get; }
        public string ItemText { get; set; }
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        { AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : DB.Events.RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(View current, Document document) { CurrentActiveView = current; Document = document; }
        public View CurrentActiveView { get; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        /// <summary>
        /// The document is not kept, and the selection starts empty and stays apart from the
        /// document's elements.
        /// </summary>
        public Selection(Document document) { }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
        /// <summary>
        /// Only each reference's ElementId is kept, so a reference into a linked model selects
        /// whatever ElementId it carries here.
        /// </summary>
        public void SetReferences(IList<Reference> references) => _ids = references.Select(r => r.ElementId).ToList();
    }
}
