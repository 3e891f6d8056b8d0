// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB.ExtensibleStorage): schemas and
// entities kept in memory on the element. Not Autodesk's code.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Field
    {
        internal Field(string name, Type valueType, bool isArray) { FieldName = name; ValueType = valueType; IsArray = isArray; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public bool IsArray { get; }
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _all = new();
        internal readonly List<Field> Fields = new();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        public static Schema Lookup(Guid guid) { lock (_all) return _all.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (_all) return _all.Values.ToList(); }
        internal static void Register(Schema s) { lock (_all) _all[s.GUID] = s; }
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => Fields.ToList();
        public bool IsValidObject => true;
    }

    public partial class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string doc) => this;
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private string _name = "";
        private AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;
        private readonly List<Field> _fields = new();
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string doc) => this;
        public FieldBuilder AddSimpleField(string name, Type type) { _fields.Add(new Field(name, type, false)); return new FieldBuilder(); }
        public FieldBuilder AddArrayField(string name, Type type) { _fields.Add(new Field(name, type, true)); return new FieldBuilder(); }
        public Schema Finish()
        {
            if (Schema.Lookup(_guid) is { } existing) return existing;
            var s = new Schema(_guid, _name) { ReadAccessLevel = _read, WriteAccessLevel = _write };
            s.Fields.AddRange(_fields);
            Schema.Register(s);
            return s;
        }
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public T Get<T>(string fieldName)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (Schema.GetField(fieldName) == null) throw new Exceptions.ArgumentException("No such field: " + fieldName);
            return _values.TryGetValue(fieldName, out var v) && v is T t ? t : default;
        }
        public T Get<T>(Field field) => Get<T>(field.FieldName);
        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (Schema.GetField(fieldName) == null) throw new Exceptions.ArgumentException("No such field: " + fieldName);
            _values[fieldName] = value;
        }
        public void Set<T>(Field field, T value) => Set(field.FieldName, value);
    }

    public partial class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            if (!document.IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            return document.AddElement(new DataStorage());
        }
    }
}
