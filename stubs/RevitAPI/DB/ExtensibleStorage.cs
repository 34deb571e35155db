// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): Revit is a host program and is not rebuilt here.
// Schemas are registered for the session; an entity keeps its field values and is stored per element (Element.SetEntity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }
    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        public string VendorId { get; internal set; } = "";
        public Guid ApplicationGUID { get; internal set; }
        public string Documentation { get; internal set; } = "";
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) { Registry.TryGetValue(guid, out Schema s); return s; }
        }

        public static IList<Schema> ListSchemas()
        {
            lock (Registry) return Registry.Values.ToList();
        }

        internal static void Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
            }
        }

        internal void AddField(Field f) => _fields.Add(f);

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => _fields.ToList();
        /// <summary>
        /// Both access checks always grant access in this stub, whatever the schema's access levels
        /// are. Revit compares those levels with the calling add-in's vendor and application
        /// identifiers.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;
    }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType, ContainerType container, Type keyType)
        {
            Schema = schema; FieldName = name; ValueType = valueType; ContainerType = container; KeyType = keyType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        public ContainerType ContainerType { get; }
        public string Documentation { get; internal set; } = "";
        public ForgeTypeId GetSpecTypeId() => SpecTypeId ?? new ForgeTypeId();
        internal ForgeTypeId SpecTypeId { get; set; }
    }

    public class FieldBuilder
    {
        private readonly Field _field;
        internal FieldBuilder(Field field) { _field = field; }
        public FieldBuilder SetDocumentation(string documentation) { _field.Documentation = documentation ?? ""; return this; }
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { _field.SpecTypeId = specTypeId; return this; }
        /// <summary>
        /// The subschema GUID is dropped in this stub. Revit records it, and needs it, for fields
        /// that hold entities.
        /// </summary>
        public FieldBuilder SetSubSchemaGUID(Guid guid) => this;
        public bool NeedsUnits() => _field.ValueType == typeof(double) || _field.ValueType == typeof(XYZ) || _field.ValueType == typeof(UV);
    }

    public class SchemaBuilder
    {
        private readonly Schema _schema;
        private bool _finished;

        public SchemaBuilder(Guid guid) { _schema = new Schema(guid); }

        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name ?? ""; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _schema.VendorId = vendorId ?? ""; return this; }
        public SchemaBuilder SetApplicationGUID(Guid guid) { _schema.ApplicationGUID = guid; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _schema.Documentation = documentation ?? ""; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }
        public bool Ready() => !_finished;
        public Guid GetGUID() => _schema.GUID;
        /// <summary>
        /// Any non-empty name is accepted here. Revit accepts only identifier-style names made of
        /// letters, digits and underscores.
        /// </summary>
        public bool AcceptableName(string name) => !string.IsNullOrEmpty(name);
        public static bool GUIDIsValid(Guid guid) => guid != Guid.Empty;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, fieldType, ContainerType.Simple, null);
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(fieldName, fieldType, ContainerType.Array, null);
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, valueType, ContainerType.Map, keyType);

        private FieldBuilder Add(string name, Type type, ContainerType container, Type keyType)
        {
            if (_schema.GetField(name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A field named " + name + " is already in the schema.");
            var f = new Field(_schema, name, type, container, keyType);
            _schema.AddField(f);
            return new FieldBuilder(f);
        }

        public Schema Finish()
        {
            _finished = true;
            Schema.Register(_schema);
            return _schema;
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema"); }
        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }
        public Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValidObject => true;
        public bool IsValid() => Schema != null;
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        internal Entity Copy() => new Entity(this);

        private Field Require(string fieldName)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named " + fieldName + ".");
        }

        public T Get<T>(string fieldName) => Get<T>(Require(fieldName));
        /// <summary>
        /// The unit argument is ignored in this stub and the stored value comes back as set. Revit
        /// converts the value from internal units into the given unit.
        /// </summary>
        public T Get<T>(string fieldName, ForgeTypeId unitTypeId) => Get<T>(Require(fieldName));
        public T Get<T>(Field field, ForgeTypeId unitTypeId) => Get<T>(field);

        public T Get<T>(Field field)
        {
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("field");
            if (_values.TryGetValue(field.FieldName, out object v)) return (T)v;
            // An unset field reads as its type's empty value: "" for text, an empty list or map for containers.
            if (typeof(T) == typeof(string)) return (T)(object)"";
            if (field.ContainerType != ContainerType.Simple && !typeof(T).IsInterface) return Activator.CreateInstance<T>();
            if (field.ContainerType == ContainerType.Array)
                return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            if (field.ContainerType == ContainerType.Map)
                return (T)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            if (typeof(T) == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            return default(T);
        }

        public void Set<T>(string fieldName, T value) => Set(Require(fieldName), value);
        /// <summary>
        /// The unit argument is ignored in this stub and the value is stored as given. Revit
        /// converts it into internal units first.
        /// </summary>
        public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Set(Require(fieldName), value);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Set(field, value);

        public void Set<T>(Field field, T value)
        {
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("field");
            // Only simple fields are type-checked here. Array and map values are stored whatever
            // their element types are.
            if (field.ContainerType == ContainerType.Simple && !field.ValueType.IsAssignableFrom(typeof(T)))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The field " + field.FieldName + " holds " + field.ValueType.Name + ".");
            _values[field.FieldName] = value;
        }

        public void Clear(string fieldName) => _values.Remove(Require(fieldName).FieldName);
        public void Clear(Field field) => _values.Remove(field.FieldName);
    }

    /// <summary>A plain element that only carries entities, as Revit's DataStorage.</summary>
    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
    }
}
