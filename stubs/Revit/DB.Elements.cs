// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB): elements, ids, parameters,
// categories and geometry values, with plain in-memory behaviour. Not Autodesk's code.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static bool IsValidId(ElementId id) => id != null && id != InvalidElementId;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>Base of everything a Document holds. The Document gives the id when it is added.</summary>
    public partial class Element : IDisposable
    {
        private readonly Dictionary<string, Parameter> _parameters = new(StringComparer.Ordinal);
        private readonly Dictionary<Guid, Entity> _entities = new();
        private string _name = "";

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public Category Category { get; set; }
        public bool Pinned { get; set; }
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public ElementId GetTypeId() => TypeId;
        public Parameter LookupParameter(string name) => _parameters.TryGetValue(name, out var p) ? p : null;
        public Parameter get_Parameter(BuiltInParameter parameter) => LookupParameter(parameter.ToString());
        public IEnumerable<Parameter> Parameters => _parameters.Values;
        /// <summary>Stand-in: adds (or returns) the parameter an element carries.</summary>
        public Parameter AddParameter(string name, StorageType type = StorageType.String, object value = null)
        {
            if (!_parameters.TryGetValue(name, out var p)) _parameters[name] = p = new Parameter(this, name, type);
            if (value != null) p.SetValue(value);
            return p;
        }
        public Parameter AddParameter(BuiltInParameter parameter, StorageType type = StorageType.String, object value = null)
            => AddParameter(parameter.ToString(), type, value);
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public Entity GetEntity(Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity entity)
        {
            if (entity?.Schema == null) throw new Exceptions.ArgumentException("The entity is not valid.");
            _entities[entity.Schema.GUID] = entity;
        }
        public bool DeleteEntity(Schema schema) => _entities.Remove(schema.GUID);
        public void Dispose() { }
    }

    public partial class ElementType : Element { }

    public partial class Family : Element
    {
        private readonly List<ElementId> _symbols = new();
        public bool IsEditable { get; set; } = true;
        public bool IsInPlace { get; set; }
        public Category FamilyCategory { get; set; }
        /// <summary>Stand-in: the file the family document was made from.</summary>
        public string SourcePath { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(_symbols);
        internal void AddSymbolId(ElementId id) { if (!_symbols.Contains(id)) _symbols.Add(id); }
        internal void RemoveSymbolId(ElementId id) => _symbols.Remove(id);
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
        /// <summary>A copy of this type under a new name, in the same family.</summary>
        public ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<FamilySymbol>().Any(s => s.Family == Family && s.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use for this family.");
            return Document.AddElement(new FamilySymbol { Name = name, Family = Family, Category = Category });
        }
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) => new System.Drawing.Bitmap(
            Math.Max(1, size.Width), Math.Max(1, size.Height));
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
    }

    public partial class Level : Element
    {
        public double Elevation { get; set; }
    }

    public partial class Grid : Element
    {
        public Curve Curve { get; set; }
    }

    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
    }

    public partial class Line : Curve
    {
        private readonly XYZ _p0, _p1;
        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        public static Line CreateBound(XYZ p0, XYZ p1) => new Line(p0, p1);
        public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : _p1;
        public XYZ Direction => (_p1 - _p0).Normalize();
    }

    public partial class ProjectInfo : Element
    {
        public string Number { get => LookupParameter(nameof(BuiltInParameter.PROJECT_NUMBER))?.AsString() ?? ""; set => AddParameter(BuiltInParameter.PROJECT_NUMBER, StorageType.String, value); }
        public string ClientName { get => LookupParameter(nameof(BuiltInParameter.PROJECT_CLIENT_NAME))?.AsString() ?? ""; set => AddParameter(BuiltInParameter.PROJECT_CLIENT_NAME, StorageType.String, value); }
    }

    public partial class FillPatternElement : Element
    {
        private readonly FillPattern _pattern = new FillPattern();
        public FillPattern GetFillPattern() => _pattern;
    }

    public partial class FillPattern
    {
        public bool IsSolidFill { get; set; } = true;
    }

    public partial class Category
    {
        public Category(string name, BuiltInCategory builtIn = BuiltInCategory.INVALID, CategoryType type = CategoryType.Model)
        { Name = name; BuiltInCategory = builtIn; CategoryType = type; Id = new ElementId(builtIn); }
        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public static Category GetCategory(Document document, BuiltInCategory builtIn) =>
            new Category(builtIn.ToString().Replace("OST_", ""), builtIn);
    }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_Grids = -2000220,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_StructuralFraming = -2001320,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Rooms = -2000160,
        OST_ProjectBasePoint = -2001271,
        OST_SharedBasePoint = -2001272,
        OST_RvtLinks = -2001352,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ELEM_PARTITION_PARAM = -1002067,
        INSTANCE_ELEVATION_PARAM = -1001364,
        PROJECT_NAME = -1006904,
        PROJECT_NUMBER = -1006902,
        PROJECT_CLIENT_NAME = -1006903,
        IFC_GUID = -1019001,
        ALL_MODEL_TYPE_NAME = -1002002,
        ALL_MODEL_FAMILY_NAME = -1002001,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public partial class Parameter
    {
        private object _value;
        internal Parameter(Element owner, string name, StorageType type) { Element = owner; Name = name; StorageType = type; }
        public Element Element { get; }
        public string Name { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;
        public string AsString() => _value as string ?? (StorageType == StorageType.String ? null : _value?.ToString());
        public double AsDouble() => _value is double d ? d : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : _value?.ToString();
        public bool Set(string value) => SetValue(value);
        public bool Set(double value) => SetValue(value);
        public bool Set(int value) => SetValue(value);
        public bool Set(ElementId value) => SetValue(value);
        internal bool SetValue(object value)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            _value = value;
            Element?.Document?.MarkModified(Element.Id);
            return true;
        }
    }

    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element e) { if (_items.Contains(e)) return false; _items.Add(e); return true; }
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category c) { _items.Add(c); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : new XYZ(X / l, Y / l, Z / l); }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Multiply(double f) => this * f;
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Negate() => -this;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class Transform
    {
        public static Transform Identity => new Transform();
        public Transform() { }
        public Transform(Transform other)
        { Origin = other.Origin; BasisX = other.BasisX; BasisY = other.BasisY; BasisZ = other.BasisZ; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX)
            && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public Transform Inverse
        {
            get
            {
                // Orthonormal basis: the inverse is the transpose.
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
    }
}
