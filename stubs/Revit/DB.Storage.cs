// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB.ExtensibleStorage): schemas and
// entities kept in memory on the element. Not Autodesk's code.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1 }

    public partial class Field
    {
        internal Field(string name) { FieldName = name; }
        public string FieldName { get; }
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _all = new();
        internal readonly List<Field> Fields = new();
        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public static Schema Lookup(Guid guid) { lock (_all) return _all.TryGetValue(guid, out var s) ? s : null; }
        internal static void Register(Schema s) { lock (_all) _all[s.GUID] = s; }
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
    }

    public partial class FieldBuilder { }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new();
        public SchemaBuilder(Guid guid) { _guid = guid; }
        /// <summary>
        /// The name is dropped here; Revit's schema keeps it as its SchemaName.
        /// </summary>
        public SchemaBuilder SetSchemaName(string name) => this;
        // Stand-in: access levels are not enforced.
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        /// <summary>
        /// The field's value type is dropped, so Entity.Set takes a value of any type, where Revit
        /// throws on a mismatch.
        /// </summary>
        public FieldBuilder AddSimpleField(string name, Type type) { _fields.Add(new Field(name)); return new FieldBuilder(); }
        public FieldBuilder AddArrayField(string name, Type type) { _fields.Add(new Field(name)); return new FieldBuilder(); }
        public Schema Finish()
        {
            if (Schema.Lookup(_guid) is { } existing) return existing;
            var s = new Schema(_guid);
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
