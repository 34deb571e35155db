// Stand-in for Revit's API (Autodesk.Revit.DB parameters): Revit is a host program and is not rebuilt here.
// A parameter keeps what is set on it; the change is recorded on its document (undo and updaters).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public abstract class Definition : APIObject
    {
        public string Name { get; protected set; }
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Name = name;
            BuiltInParameter = builtIn;
        }

        public BuiltInParameter BuiltInParameter { get; }
        public bool VariesAcrossGroups { get; private set; }
        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups) { VariesAcrossGroups = allowVaryBetweenGroups; }
        public ElementId Id => SharedId ?? new ElementId(BuiltInParameter);
        /// <summary>Stand-in: a shared parameter's project definition has its SharedParameterElement's id.</summary>
        internal ElementId SharedId;
        public bool Visible { get; set; } = true;
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) { Name = name; GUID = guid; }
        public Guid GUID { get; }
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }

    public class Parameter : APIObject
    {
        private static long _nextId = 900000000;
        private object _value;

        /// <summary>Stand-in: a parameter named <paramref name="name"/> on <paramref name="element"/>.</summary>
        public Parameter(Element element, string name, StorageType storageType = StorageType.None, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Element = element;
            StorageType = storageType;
            Definition = new InternalDefinition(name, builtIn);
            Id = builtIn != BuiltInParameter.INVALID ? new ElementId(builtIn) : new ElementId(_nextId++);
        }

        /// <summary>Stand-in: a shared parameter bound to <paramref name="element"/>.</summary>
        public Parameter(Element element, ExternalDefinition definition, StorageType storageType)
        {
            Element = element;
            StorageType = storageType;
            Definition = definition;
            IsShared = true;
            GUID = definition.GUID;
            Id = (element?.Document != null ? SharedParameterElement.Lookup(element.Document, definition.GUID)?.Id : null) ?? new ElementId(_nextId++);
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public StorageType StorageType { get; private set; }
        public bool IsReadOnly { get; set; }
        public bool UserModifiable { get; set; } = true;
        public bool IsShared { get; }
        public Guid GUID { get; }
        public bool HasValue => _value != null;
        /// <summary>
        /// Always true in this stub, unlike Revit, where it turns false once the parameter's
        /// element is gone.
        /// </summary>
        public bool IsValidObject => true;

        internal BuiltInParameter BuiltIn => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        public double AsDouble()
        {
            if (_value is double d) return d;
            if (_value is int i) return i;
            return 0.0;
        }

        public int AsInteger()
        {
            if (_value is int i) return i;
            if (_value is ElementId id) return id.IntegerValue;
            return 0;
        }

        public string AsString() => _value as string;

        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>As Revit, an id shows as the element's name and a number as its text.</summary>
        public string AsValueString()
        {
            switch (_value)
            {
                case null: return null;
                case ElementId id: return Element?.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? "" : id.ToString());
                // Numbers show in internal units with at most three decimals and no unit symbol;
                // Revit formats them in the document's display units.
                case double d: return d.ToString("0.###", CultureInfo.CurrentCulture);
                case int i: return i.ToString(CultureInfo.CurrentCulture);
                default: return _value.ToString();
            }
        }

        /// <summary>
        /// The options are ignored in this stub; Revit formats the value by them.
        /// </summary>
        public string AsValueString(FormatOptions options) => AsValueString();

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => StorageType == StorageType.Double ? Store(StorageType.Double, (double)value) : Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value ?? "");
        public bool Set(ElementId value) => Store(StorageType.ElementId, value ?? ElementId.InvalidElementId);

        public bool SetValueString(string text)
        {
            if (StorageType == StorageType.String) return Set(text);
            // Only a plain number is read, first in the current culture and then in the invariant
            // one, with no units, and an Integer parameter takes it rounded; Revit reads the text
            // as a value in the document's display units.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double d)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
            return StorageType == StorageType.Integer ? Set((int)Math.Round(d)) : Set(d);
        }

        public void ClearValue() { if (!IsReadOnly) { Record(); _value = null; } }

        /// <summary>Stand-in: sets the value as the model holds it, read-only or not, with nothing recorded.</summary>
        public void Init(object value)
        {
            if (value is long l) value = (int)l;
            if (StorageType == StorageType.None)
                StorageType = value is double ? StorageType.Double : value is int ? StorageType.Integer
                    : value is ElementId ? StorageType.ElementId : StorageType.String;
            _value = value;
        }

        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (StorageType == StorageType.None) StorageType = type;
            else if (StorageType != type) return false;
            Record();
            _value = value;
            // The partition parameter is the element's workset, as in Revit.
            if (BuiltIn == BuiltInParameter.ELEM_PARTITION_PARAM && Element != null && value is int ws) Element.WorksetId = new WorksetId(ws);
            return true;
        }

        private void Record()
        {
            object old = _value;
            Document doc = Element?.Document;
            if (doc == null) return;
            doc.RecordUndo(() => _value = old);
            doc.MarkModified(Element.Id, StorageType == StorageType.Double);
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        public ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Parameter p) => _items.Contains(p);
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(_items);
    }

    public class ParameterSetIterator : IEnumerator
    {
        private readonly List<Parameter> _items;
        private int _i = -1;
        internal ParameterSetIterator(List<Parameter> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; set; }
        public double Accuracy { get; set; } = 0.01;
        public bool UseDefault { get; set; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
        public RoundingMethod RoundingMethod { get; set; }
        public bool SuppressTrailingZeros { get; set; }
        public bool CanSuppressTrailingZeros() => !UseDefault;
        public void SetUnitTypeId(ForgeTypeId id) => UnitTypeId = id;
    }

    public enum RoundingMethod { Nearest = 0, Up = 1, Down = 2 }
}
