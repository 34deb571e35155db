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

        /// <summary>
        /// Category, LevelId, OwnerViewId, GroupId and WorksetId have setters here, while in Revit
        /// they are read-only.
        /// </summary>
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public bool Pinned { get; set; }

        /// <summary>
        /// Revit's Location has no setter. Here a new location can be assigned, and it is told that
        /// this element owns it.
        /// </summary>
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

        /// <summary>A built-in parameter is there on every element, empty until set, with Revit's storage type:
        /// text, integer and id ones as listed, a few with none, the rest numbers.</summary>
        private static readonly Dictionary<string, StorageType> BuiltInTypes = new[]
        {
            (StorageType.String, "ALL_MODEL_DESCRIPTION ALL_MODEL_INSTANCE_COMMENTS ALL_MODEL_MANUFACTURER ALL_MODEL_MARK ALL_MODEL_TYPE_COMMENTS "
                + "ALL_MODEL_TYPE_MARK ALL_MODEL_TYPE_NAME FIRE_RATING NUMBER_PARTITION_PARAM RBS_CALCULATED_SIZE RBS_CTC_SERVICE_TYPE "
                + "RBS_ELEC_CIRCUIT_NAME RBS_ELEC_CIRCUIT_NUMBER RBS_ELEC_CIRCUIT_PANEL_PARAM RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM RBS_ELEC_PANEL_NAME "
                + "RBS_SYSTEM_ABBREVIATION_PARAM RBS_SYSTEM_NAME_PARAM REBAR_BASEMARK_PARAM REBAR_ELEM_HOST_MARK REBAR_ELEM_MARK "
                + "REBAR_ELEM_PARTITION_NUMBER REBAR_ELEM_REMARKS REF_TABLE_ELEM_NAME ROOM_FINISH_BASE ROOM_FINISH_CEILING ROOM_FINISH_FLOOR "
                + "ROOM_FINISH_WALL ROOM_NAME ROOM_NUMBER SHEET_APPROVED_BY SHEET_CHECKED_BY SHEET_CURRENT_REVISION SHEET_CURRENT_REVISION_DATE "
                + "SHEET_DESIGNED_BY SHEET_DRAWN_BY SHEET_NAME SHEET_NUMBER SYMBOL_NAME_PARAM VIEWPORT_DETAIL_NUMBER"),
            (StorageType.Integer, "DPART_MATERIAL_BY_ORIGINAL ELEM_PARTITION_PARAM FLOOR_PARAM_IS_STRUCTURAL FUNCTION_PARAM LEGEND_COMPONENT_VIEW "
                + "LEVEL_IS_BUILDING_STORY RBS_ELEC_NUMBER_OF_POLES REBAR_ELEM_HOOK_STYLE REBAR_ELEM_QUANTITY_OF_BARS SHEET_SCHEDULED "
                + "STRUCTURAL_ANALYTICAL_MODEL STRUCTURAL_BEAM_END0_CUT STRUCTURAL_BEAM_END1_CUT VIEWER_BOUND_FAR_CLIPPING VIEW_DETAIL_LEVEL "
                + "WALL_ATTR_ROOM_BOUNDING WALL_KEY_REF_PARAM WALL_STRUCTURAL_SIGNIFICANT Y_JUSTIFICATION Z_JUSTIFICATION"),
            (StorageType.ElementId, "ALL_MODEL_IMAGE CLEAR_COVER_BOTTOM CLEAR_COVER_EXTERIOR CLEAR_COVER_INTERIOR CLEAR_COVER_OTHER CLEAR_COVER_TOP "
                + "DPART_MATERIAL_ID_PARAM ELEM_CATEGORY_PARAM ELEM_CATEGORY_PARAM_MT ELEM_FAMILY_AND_TYPE_PARAM ELEM_FAMILY_PARAM ELEM_TYPE_PARAM "
                + "FAMILY_BASE_LEVEL_PARAM FAMILY_LEVEL_PARAM FAMILY_TOP_LEVEL_PARAM HOST_ID_PARAM INSTANCE_REFERENCE_LEVEL_PARAM LEGEND_COMPONENT "
                + "LEVEL_PARAM MATERIAL_ID_PARAM PHASE_CREATED PHASE_DEMOLISHED RBS_DUCT_SYSTEM_TYPE_PARAM RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM "
                + "RBS_PIPE_MATERIAL_PARAM RBS_PIPE_SEGMENT_PARAM RBS_PIPING_SYSTEM_TYPE_PARAM RBS_START_LEVEL_PARAM REBAR_SHAPE ROOM_LEVEL_ID "
                + "ROOM_PHASE ROOM_UPPER_LEVEL SCHEDULE_LEVEL_PARAM STAIRS_BASE_LEVEL_PARAM STRUCTURAL_MATERIAL_PARAM VIEW_PHASE "
                + "WALL_BASE_CONSTRAINT WALL_HEIGHT_TYPE"),
            (StorageType.None, "PLAN_VIEW_RANGE VIS_GRAPHICS_FILTERS VIS_GRAPHICS_MODEL"),
        }.SelectMany(t => t.Item2.Split(' ').Select(n => (Name: n, Type: t.Item1))).ToDictionary(x => x.Name, x => x.Type);

        /// <summary>
        /// Revit gives null when the element lacks the built-in parameter. This stub adds it on
        /// first request instead, with the storage type from BuiltInTypes or else Double, so a
        /// valid id never gives null here.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            Parameter p = _parameters.FirstOrDefault(x => x.BuiltIn == parameterId);
            if (p == null && parameterId != BuiltInParameter.INVALID)
            {
                p = new Parameter(this, parameterId.ToString(), BuiltInTypes.TryGetValue(parameterId.ToString(), out StorageType st) ? st : StorageType.Double, parameterId);
                _parameters.Add(p);
            }
            // A wall's length is worked out from its curve, as Revit does.
            if (parameterId == BuiltInParameter.CURVE_ELEM_LENGTH && this is Wall && Location is LocationCurve lc && lc.Curve != null) { p.Init(lc.Curve.Length); p.IsReadOnly = true; }
            return p;
        }

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition definition) =>
            definition == null ? null : _parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition.Name);
        /// <summary>
        /// This is always null here, whatever the id, while Revit returns the element's parameter
        /// of that id.
        /// </summary>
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

        /// <summary>
        /// This only checks that the id names an ElementType of the document, while Revit also
        /// requires the type to be one this element may take.
        /// </summary>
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

        /// <summary>
        /// This is always an empty list here, while Revit lists the materials of the element's
        /// geometry, and paint materials when asked.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        /// <summary>Stand-in: the volume of one material in the element, as the model gives it (cubic feet).</summary>
        public Dictionary<ElementId, double> MaterialVolumes { get; } = new Dictionary<ElementId, double>();
        public double GetMaterialVolume(ElementId materialId) => MaterialVolumes.TryGetValue(materialId, out double v) ? v : 0;
        /// <summary>Stand-in: no element is split into sub-elements here.</summary>
        public IList<Subelement> GetSubelements() => new List<Subelement>();
        /// <summary>Stand-in: the element's own geometry is generated by the element itself.</summary>
        public ICollection<ElementId> GetGeneratingElementIds(GeometryObject geometryObject) => new List<ElementId> { Id };
        /// <summary>
        /// Only the element itself and the elements owned by it as a view count here, while Revit
        /// also returns other dependents, such as hosted elements.
        /// </summary>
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
        /// <summary>
        /// Both overloads ignore the parameter and give ChangeType.Any, while in Revit the change
        /// type is limited to that parameter.
        /// </summary>
        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => ChangeType.Any;
        public static ChangeType GetChangeTypeParameter(Parameter parameter) => ChangeType.Any;

        /// <summary>
        /// This is empty here, while Revit's Dispose releases the native object behind the element.
        /// </summary>
        public void Dispose() { }

        public override string ToString() => GetType().FullName;
    }

    public class ElementType : Element
    {
        public ElementType() { }
        public virtual string FamilyName { get; set; } = "";
        /// <summary>
        /// This is fixed at true here, while Revit reports false for a type it will not let be
        /// deleted or renamed.
        /// </summary>
        public bool CanBeDeleted => true;
        public bool CanBeRenamed => true;

        /// <summary>
        /// There is no check that the name is free. Revit throws when another type of the same kind
        /// already has it, while here a second type of that name is added.
        /// </summary>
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
