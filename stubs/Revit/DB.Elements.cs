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
        private readonly Dictionary<Guid, Entity> _entities = new();
        private Parameter _partition;
        private readonly Dictionary<string, Parameter> _named = new(StringComparer.Ordinal);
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
        /// <summary>Stand-in: the element's extent in model coordinates (Revit works it out from the geometry).</summary>
        public BoundingBoxXYZ Extent { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public ElementId GetTypeId() => TypeId;
        /// <summary>The named parameter of this element: an instance carries those its family defines.</summary>
        public Parameter LookupParameter(string name)
        {
            if (name == null) return null;
            if (_named.TryGetValue(name, out var found)) return found;
            var defined = (this as FamilyInstance)?.Symbol?.Family?.InstanceParameters;
            return defined != null && defined.TryGetValue(name, out var type) ? _named[name] = new Parameter(this, name, type) : null;
        }
        /// <summary>Stand-in: of the built-in parameters an element carries one, its workset
        /// (ELEM_PARTITION_PARAM); setting it moves the element to that workset.</summary>
        public Parameter get_Parameter(BuiltInParameter parameter) => parameter == BuiltInParameter.ELEM_PARTITION_PARAM
            ? _partition ??= new Parameter(this, parameter.ToString(), StorageType.Integer) : null;
        /// <summary>The element's box in the model (the view is not used): its extent, else the point
        /// it is located at; null for an element with neither.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) =>
            Extent != null ? new BoundingBoxXYZ { Min = Extent.Min, Max = Extent.Max, Transform = Extent.Transform }
            : Location is LocationPoint lp ? new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point } : null;
        /// <summary>
        /// A null schema gives an invalid entity here, whereas Revit throws ArgumentNullException.
        /// </summary>
        public Entity GetEntity(Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity entity)
        {
            if (entity?.Schema == null) throw new Exceptions.ArgumentException("The entity is not valid.");
            _entities[entity.Schema.GUID] = entity;
        }
        /// <summary>
        /// Does nothing in this stub; Revit's Dispose releases the element's native object.
        /// </summary>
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
        /// <summary>Stand-in: the instance parameters the family defines (name and storage), as its
        /// family document's FamilyManager would list them; each instance holds its own values.</summary>
        public IDictionary<string, StorageType> InstanceParameters { get; } = new Dictionary<string, StorageType>(StringComparer.Ordinal);
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(_symbols);
        internal void AddSymbolId(ElementId id) { if (!_symbols.Contains(id)) _symbols.Add(id); }
        internal void RemoveSymbolId(ElementId id) => _symbols.Remove(id);
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive { get; private set; }
        /// <summary>
        /// No open-transaction check here, unlike Revit, which throws when the document is not
        /// modifiable.
        /// </summary>
        public void Activate() => IsActive = true;
        /// <summary>A copy of this type under a new name, in the same family.</summary>
        public ElementType Duplicate(string name)
        {
            // Only the name clash is checked: unlike Revit, no transaction is required and no
            // parameter values are copied to the new type.
            if (Document.Elements.OfType<FamilySymbol>().Any(s => s.Family == Family && s.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use for this family.");
            return Document.AddElement(new FamilySymbol { Name = name, Family = Family, Category = Category });
        }
        /// <summary>
        /// Gives a blank bitmap of the asked size, at least 1 by 1 pixel, not the rendered preview
        /// Revit returns.
        /// </summary>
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
    }

    public partial class ProjectInfo : Element { }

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
        { Name = name; BuiltInCategory = builtIn; CategoryType = type; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
    }

    public enum CategoryType { Model = 1 }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_GenericModel = -2000151,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_StructuralFraming = -2001320,
    }

    public enum BuiltInParameter : long
    {
        ELEM_PARTITION_PARAM = -1002067,
        INSTANCE_ELEVATION_PARAM = -1001364,
        PROJECT_NAME = -1006904,
        PROJECT_NUMBER = -1006902,
        PROJECT_CLIENT_NAME = -1006903,
        IFC_GUID = -1019001,
    }

    public enum StorageType { Integer = 1, Double = 2, String = 3 }

    public partial class Parameter
    {
        private object _value;
        internal Parameter(Element owner, string name, StorageType type) { Element = owner; Name = name; StorageType = type; }
        public Element Element { get; }
        public string Name { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public string AsString() => _value as string ?? (StorageType == StorageType.String ? null : _value?.ToString());
        public double AsDouble() => _value is double d ? d : 0.0;
        public string AsValueString() => _value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : _value?.ToString();
        public bool Set(string value) => SetValue(value);
        public bool Set(double value) => SetValue(value);
        public bool Set(int value) => SetValue(value);
        public bool Set(ElementId value) => SetValue(value);
        /// <summary>
        /// Any value is stored and true returned, with no transaction required; Revit instead
        /// returns false when the value does not match StorageType and needs an open transaction.
        /// </summary>
        internal bool SetValue(object value)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            _value = value;
            if (Name == nameof(BuiltInParameter.ELEM_PARTITION_PARAM) && value is int ws) Element.WorksetId = new WorksetId(ws);
            Element?.Document?.MarkModified(Element.Id);
            return true;
        }
    }

    public partial class ElementSet { }

    public partial class CategorySet { }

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
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class Transform
    {
        public static Transform Identity => new Transform();
        public Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Inverse
        {
            // Revit's Inverse also handles scaled bases; this one is right only for orthonormal
            // ones.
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
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public partial class Color
    {
        /// <summary>
        /// The red, green and blue values are dropped; Revit's Color keeps them in its Red, Green
        /// and Blue properties.
        /// </summary>
        public Color(byte red, byte green, byte blue) { }
    }
}
