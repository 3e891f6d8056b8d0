// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB): views, links, locations, worksets,
// files and export options, with plain in-memory behaviour. Not Autodesk's code.
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, EngineeringPlan = 115, AreaPlan = 116, CeilingPlan = 2, Elevation = 3,
        Section = 117, Detail = 118, ThreeD = 4, ProjectBrowser = 7, SystemBrowser = 12, DrawingSheet = 6, Internal = 214,
    }

    public partial class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public Level GenLevel { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        // Stand-in: there is no screen, so overrides and isolation change nothing.
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) { }
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { }
    }

    public partial class View3D : View
    {
        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(0, 0, 10), XYZ.BasisY, -XYZ.BasisZ);
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D orientation) => _orientation = orientation;
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) { _sectionBox = box; IsSectionBoxActive = true; }
    }

    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class OverrideGraphicSettings
    {
        /// <summary>
        /// Both setters ignore their argument and return the same object, so no colour or pattern
        /// is recorded; Revit's OverrideGraphicSettings stores the value it is given.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => this;
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public Reference CreateLinkReference(RevitLinkInstance instance) => new Reference(instance);
    }

    // ---- locations ----
    public partial class ProjectLocation : Element
    {
        /// <summary>
        /// Always the identity transform here, whereas Revit returns the project location's offset
        /// and rotation relative to the shared coordinates.
        /// </summary>
        public Transform GetTotalTransform() => Transform.Identity;
        /// <summary>
        /// The point's coordinates are copied unchanged, so no survey offset or rotation is applied
        /// as Revit does.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(point.X, point.Y, point.Z);
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation)
        { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; }
        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
    }

    public partial class BasePoint : Element
    {
        public XYZ Position { get; set; } = XYZ.Zero;
        public XYZ SharedPosition { get; set; } = XYZ.Zero;
        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault()
            ?? document.AddElement(new BasePoint { Name = "Project Base Point" });
    }

    // ---- links ----
    public partial class ModelPath
    {
        public ModelPath(string path) { UserVisiblePath = path ?? ""; }
        internal string UserVisiblePath { get; }
        public override string ToString() => UserVisiblePath;
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.UserVisiblePath ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
    }

    public partial class ExternalFileReference
    {
        private readonly ModelPath _path;
        internal ExternalFileReference(ModelPath path) { _path = path; }
        public ModelPath GetAbsolutePath() => _path;
    }

    public enum LinkLoadResultType { LinkLoaded = 0, LinkNotFound = 1 }
    public enum ImportPlacement { Origin = 0, Shared = 2 }

    public partial class RevitLinkOptions
    {
        /// <summary>
        /// Both constructors ignore their arguments, so neither the relative-path choice nor the
        /// workset configuration is kept, unlike Revit's RevitLinkOptions.
        /// </summary>
        public RevitLinkOptions(bool relative) { }
        public RevitLinkOptions(bool relative, WorksetConfiguration config) { }
    }

    public partial class LinkLoadResult
    {
        public ElementId ElementId { get; internal set; } = ElementId.InvalidElementId;
        public LinkLoadResultType LoadResult { get; internal set; }
    }

    public partial class RevitLinkType : ElementType
    {
        internal ModelPath Path;
        public bool Loaded { get; internal set; }
        public bool IsNestedLink { get; set; }
        /// <summary>Stand-in: the document this link shows once loaded.</summary>
        public Document LinkDocument { get; set; }

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            var file = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            if (!File.Exists(file)) return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkNotFound };
            var type = document.AddElement(new RevitLinkType
            {
                Name = System.IO.Path.GetFileName(file), Path = path, Loaded = true,
                LinkDocument = new Document(System.IO.Path.GetFileNameWithoutExtension(file), file, document.Application),
            });
            return new LinkLoadResult { ElementId = type.Id, LoadResult = LinkLoadResultType.LinkLoaded };
        }
        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.Loaded ?? false;
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            Path = path;
            return Reload();
        }
        public LinkLoadResult Reload()
        {
            Loaded = File.Exists(ModelPathUtils.ConvertModelPathToUserVisiblePath(Path));
            return new LinkLoadResult { ElementId = Id, LoadResult = Loaded ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound };
        }
        public void Unload(ISaveSharedCoordinatesCallback callback) => Loaded = false;
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(Path);
    }

    public interface ISaveSharedCoordinatesCallback { }

    public partial class RevitLinkInstance : Element
    {
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public static RevitLinkInstance Create(Document document, ElementId typeId) => Create(document, typeId, ImportPlacement.Origin);
        public static RevitLinkInstance Create(Document document, ElementId typeId, ImportPlacement placement)
        {
            var type = document.GetElement(typeId) as RevitLinkType
                ?? throw new Exceptions.ArgumentException("typeId is not a RevitLinkType.");
            // The placement argument is ignored and the instance keeps the identity transform,
            // whereas Revit positions a Shared placement by the linked model's shared coordinates.
            return document.AddElement(new RevitLinkInstance { Name = type.Name, TypeId = typeId });
        }
        public Document GetLinkDocument()
        {
            var type = Document?.GetElement(TypeId) as RevitLinkType;
            return type != null && type.Loaded ? type.LinkDocument : null;
        }
        public Transform GetTotalTransform() => TotalTransform;
    }

    // ---- worksets and worksharing ----
    public partial class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public enum WorksetKind { UserWorkset = 1 }

    public partial class Workset
    {
        public Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset)
        { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; }
        public bool IsOpen { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public string Owner { get; set; } = "";
    }

    public partial class Document
    {
        /// <summary>Stand-in: the worksets of a workshared document.</summary>
        public List<Workset> Worksets { get; } = new();
        /// <summary>Stand-in: who owns which element (absent = nobody).</summary>
        public Dictionary<ElementId, string> ElementOwners { get; } = new();
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _items;
        public FilteredWorksetCollector(Document document) { _items = document.Worksets.ToList(); }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _items = _items.Where(w => w.Kind == kind); return this; }
        public IEnumerator<Workset> GetEnumerator() => _items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class WorksetConfiguration { }

    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }

    public partial class WorksharingTooltipInfo
    {
        public string Owner { get; internal set; } = "";
        public string LastChangedBy { get; internal set; } = "";
        public string Creator { get; internal set; } = "";
    }

    public static partial class WorksharingUtils
    {
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> ids)
        {
            var me = document.Application?.Username ?? "";
            var got = new List<ElementId>();
            foreach (var id in ids)
            {
                if (document.ElementOwners.TryGetValue(id, out var owner) && !string.IsNullOrEmpty(owner) && owner != me) continue;
                document.ElementOwners[id] = me;
                got.Add(id);
            }
            return got;
        }
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id)
        {
            if (!document.ElementOwners.TryGetValue(id, out var owner) || string.IsNullOrEmpty(owner)) return CheckoutStatus.NotOwned;
            return owner == (document.Application?.Username ?? "") ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId id) =>
            new WorksharingTooltipInfo { Owner = document.ElementOwners.TryGetValue(id, out var o) ? o : "" };
    }

    // ---- files ----
    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public enum DetachFromCentralOption { DoNotDetach = 0, DetachAndPreserveWorksets = 1 }

    public partial class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }
    }

    /// <summary>Stand-in: a file's saved-in version is read from the year at the end of its name, if any.</summary>
    public partial class BasicFileInfo
    {
        public string Format { get; private set; } = "";
        public static BasicFileInfo Extract(string file)
        {
            if (!File.Exists(file)) throw new Exceptions.FileNotFoundException("File not found: " + file);
            var m = System.Text.RegularExpressions.Regex.Match(System.IO.Path.GetFileNameWithoutExtension(file), @"(20\d\d)");
            var app = Autodesk.Revit.ApplicationServices.Application.Current;
            // A name with no year yields the running application's version, or an empty string
            // when there is none; Revit reads the version stored inside the file.
            return new BasicFileInfo { Format = m.Success ? m.Groups[1].Value : app?.VersionNumber ?? "" };
        }
    }

    public static partial class ExportUtils
    {
        /// <summary>Stable per element: derived from the document's creation id and the element's unique id.</summary>
        public static Guid GetExportId(Document document, ElementId id)
        {
            var e = document.GetElement(id);
            if (e == null) return Guid.Empty;
            var bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(e.UniqueId));
            return new Guid(bytes);
        }
    }

    // ---- image export ----
    public enum ExportRange { CurrentView = 0 }
    public enum ImageFileType { PNG = 4 }
    public enum ImageResolution { DPI_150 = 1 }
    public enum ZoomFitType { FitToPage = 0 }
    public enum FitDirectionType { Horizontal = 0 }

    public partial class ImageExportOptions
    {
        public string FilePath { get; set; } = "";
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }
        /// <summary>
        /// The ids are discarded, unlike Revit, where they choose the views and sheets to export.
        /// </summary>
        public void SetViewsAndSheets(IList<ElementId> ids) { }
    }
}
