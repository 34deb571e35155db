// Stand-in for Revit's API (Autodesk.Revit.DB.Element, ElementType): Revit is a host program and is not rebuilt here.
// An element lives in its Document's memory; what is set on it is kept and recorded on the document (undo and updaters).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private string _name = "";
        private Location _location;
        private ElementId _typeId = ElementId.InvalidElementId;
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        public Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public Document Document { get; internal set; }
        public bool IsValidObject => Document != null && Document.Holds(this);

        public virtual string Name
        {
            get => _name;
            set { Touch(false); string old = _name; Document?.RecordUndo(() => _name = old); _name = value ?? ""; }
        }

        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public bool Pinned { get; set; }

        public Location Location
        {
            get => _location;
            set { _location = value; if (value != null) value.Owner = this; }
        }

        /// <summary>Stand-in: the geometry Revit would compute; empty unless the model gives some.</summary>
        public GeometryElement Geometry { get; set; }

        /// <summary>Stand-in: the box Revit would compute; taken from the location when the model gives none.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ParameterSet Parameters => new ParameterSet(_parameters);
        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>A built-in parameter is there on every element, empty until set.</summary>
        /// <summary>Built-in parameters that Revit always keeps as text, even before a value is set.</summary>
        private static readonly HashSet<string> TextBuiltIns = new HashSet<string>
        {
            "ALL_MODEL_MARK", "ALL_MODEL_INSTANCE_COMMENTS", "ALL_MODEL_TYPE_MARK", "ALL_MODEL_DESCRIPTION", "ALL_MODEL_TYPE_COMMENTS", "ALL_MODEL_MODEL", "REBAR_ELEM_PARTITION_NUMBER"
        };

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            Parameter p = _parameters.FirstOrDefault(x => x.BuiltIn == parameterId);
            if (p == null && parameterId != BuiltInParameter.INVALID)
            {
                p = new Parameter(this, parameterId.ToString(), TextBuiltIns.Contains(parameterId.ToString()) ? StorageType.String : StorageType.None, parameterId);
                _parameters.Add(p);
            }
            return p;
        }

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition definition) =>
            definition == null ? null : _parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition.Name);
        public Parameter GetParameter(ForgeTypeId parameterTypeId) => null;

        /// <summary>Stand-in: adds (or returns) the named parameter on this element, as a model or a binding gives it.</summary>
        public Parameter AddParameter(string name, StorageType storageType)
        {
            Parameter p = LookupParameter(name);
            if (p == null) { p = new Parameter(this, name, storageType); _parameters.Add(p); }
            return p;
        }

        /// <summary>Stand-in: adds a shared parameter bound to this element.</summary>
        public Parameter AddParameter(ExternalDefinition definition, StorageType storageType)
        {
            Parameter p = get_Parameter(definition.GUID);
            if (p == null) { p = new Parameter(this, definition, storageType); _parameters.Add(p); }
            return p;
        }

        public virtual ElementId GetTypeId() => _typeId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            ElementId old = _typeId;
            Document?.RecordUndo(() => _typeId = old);
            _typeId = typeId ?? ElementId.InvalidElementId;
            Touch(true);
            return _typeId;
        }

        /// <summary>Stand-in: sets the type as the model holds it.</summary>
        public void InitTypeId(ElementId typeId) { _typeId = typeId ?? ElementId.InvalidElementId; }

        public bool IsValidType(ElementId typeId) => Document?.GetElement(typeId) is ElementType;

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox ?? ComputeBox(view);
        /// <summary>Whether the element may be hidden in the view (model and annotation elements; not views or types).</summary>
        public bool CanBeHidden(View view) => view != null && !(this is View) && !(this is ElementType);

        /// <summary>The box Revit would compute, from the location.</summary>
        internal virtual BoundingBoxXYZ ComputeBox(View view)
        {
            if (Location is LocationPoint lp)
                return new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point };
            if (Location is LocationCurve lc && lc.Curve != null)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
                };
            }
            return null;
        }

        public GeometryElement get_Geometry(Options options) => Geometry ?? new GeometryElement();

        /// <summary>The face or edge of this element's geometry that the reference names.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            foreach (GeometryObject g in get_Geometry(new Options()))
                if (g is Solid s)
                {
                    foreach (Face f in s.Faces) if (ReferenceEquals(f.Reference, reference)) return f;
                    foreach (Edge e in s.Edges) if (ReferenceEquals(e.Reference, reference)) return e;
                }
            return null;
        }

        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        /// <summary>Stand-in: the volume of one material in the element, as the model gives it (cubic feet).</summary>
        public Dictionary<ElementId, double> MaterialVolumes { get; } = new Dictionary<ElementId, double>();
        public double GetMaterialVolume(ElementId materialId) => MaterialVolumes.TryGetValue(materialId, out double v) ? v : 0;
        /// <summary>Stand-in: no element is split into sub-elements here.</summary>
        public IList<Subelement> GetSubelements() => new List<Subelement>();
        /// <summary>Stand-in: the element's own geometry is generated by the element itself.</summary>
        public ICollection<ElementId> GetGeneratingElementIds(GeometryObject geometryObject) => new List<ElementId> { Id };
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document == null ? new List<ElementId>() :
            Document.Elements.Where(e => e == this || e.OwnerViewId == Id).Where(e => filter == null || filter.PassesFilter(e)).Select(e => e.Id).ToList();

        // Extensible storage: one entity per schema, kept as a copy, as Revit does.
        public Entity GetEntity(Schema schema)
        {
            if (schema != null && _entities.TryGetValue(schema.GUID, out Entity e)) return e.Copy();
            return new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Guid key = entity.SchemaGUID;
            _entities.TryGetValue(key, out Entity old);
            Document?.RecordUndo(() => { if (old == null) _entities.Remove(key); else _entities[key] = old; });
            _entities[key] = entity.Copy();
            Touch(false);
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null || !_entities.TryGetValue(schema.GUID, out Entity old)) return false;
            Document?.RecordUndo(() => _entities[schema.GUID] = old);
            _entities.Remove(schema.GUID);
            Touch(false);
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
        internal bool HasEntity(Guid schemaGuid) => _entities.ContainsKey(schemaGuid);

        /// <summary>Records a change of this element for the updaters; geometry when it moves or changes shape.</summary>
        internal void Touch(bool geometry) => Document?.MarkModified(Id, geometry);

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
        public static ChangeType GetChangeTypeGeometry() => ChangeType.Geometry;
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;
        public static ChangeType GetChangeTypeElementDeletion() => ChangeType.Deletion;
        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => ChangeType.Any;
        public static ChangeType GetChangeTypeParameter(Parameter parameter) => ChangeType.Any;

        public void Dispose() { }

        public override string ToString() => GetType().FullName;
    }

    public class ElementType : Element
    {
        public ElementType() { }
        public virtual string FamilyName { get; set; } = "";
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;

        public virtual ElementType Duplicate(string name)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType());
            copy.Name = name;
            copy.Category = Category;
            copy.FamilyName = FamilyName;
            foreach (Parameter p in GetOrderedParameters())
            {
                if (!p.HasValue) continue;
                Parameter q = p.BuiltIn != BuiltInParameter.INVALID ? copy.get_Parameter(p.BuiltIn) : copy.AddParameter(p.Definition.Name, p.StorageType);
                q.Init(ValueOf(p));
                q.IsReadOnly = p.IsReadOnly;
            }
            Document.AddElement(copy);
            return copy;
        }

        internal static object ValueOf(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.Double: return p.AsDouble();
                case StorageType.Integer: return p.AsInteger();
                case StorageType.ElementId: return p.AsElementId();
                default: return p.AsString();
            }
        }
    }

    /// <summary>A part of an element (a bar of a rebar set, ...) that can be referenced on its own.</summary>
    public class Subelement
    {
        internal Subelement(Element element) { Element = element; }
        public Element Element { get; }
        public Reference GetReference() => new Reference(Element);
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId other) => other != null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
}
