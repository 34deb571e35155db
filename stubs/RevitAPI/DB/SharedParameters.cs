// Stand-in for Revit's API (Autodesk.Revit.DB shared parameters and bindings: DefinitionFile, DefinitionGroups, DefinitionGroup,
// Definitions, ExternalDefinitionCreationOptions, BindingMap, DefinitionBindingMapIterator, SharedParameterElement; parameter
// filter rules): Revit is a host program and is not rebuilt here. The shared parameter file is read and written in Revit's
// text format; binding a definition adds the parameter to the elements of the bound categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    /// <summary>An open shared parameter file; changes are written back to it at once.</summary>
    public class DefinitionFile
    {
        internal readonly List<Tuple<int, string>> GroupRows = new List<Tuple<int, string>>();
        internal readonly List<Tuple<ExternalDefinition, int>> ParamRows = new List<Tuple<ExternalDefinition, int>>();

        internal DefinitionFile(string path)
        {
            Filename = path;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] c = line.Split('\t');
                if (c[0] == "GROUP" && c.Length > 2 && int.TryParse(c[1], out int gid)) GroupRows.Add(Tuple.Create(gid, c[2]));
                else if (c[0] == "PARAM" && c.Length > 5 && Guid.TryParse(c[1], out Guid g) && int.TryParse(c[5], out int pg))
                    ParamRows.Add(Tuple.Create(new ExternalDefinition(c[2], g)
                    {
                        DataType = SharedParameterTypes.FromFileType(c[3]),
                        Visible = c.Length <= 6 || c[6] != "0",
                        Description = c.Length > 7 ? c[7] : "",
                        UserModifiable = c.Length <= 8 || c[8] != "0"
                    }, pg));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups => new DefinitionGroups(this);

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# This is a Revit shared parameter file.");
            sb.AppendLine("# Do not edit manually.");
            sb.AppendLine("*META\tVERSION\tMINVERSION");
            sb.AppendLine("META\t2\t1");
            sb.AppendLine("*GROUP\tID\tNAME");
            foreach (var g in GroupRows) sb.AppendLine("GROUP\t" + g.Item1 + "\t" + g.Item2);
            sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            foreach (var p in ParamRows)
                sb.AppendLine("PARAM\t" + p.Item1.GUID + "\t" + p.Item1.Name + "\t" + SharedParameterTypes.ToFileType(p.Item1.DataType) + "\t\t" + p.Item2
                    + "\t" + (p.Item1.Visible ? 1 : 0) + "\t" + p.Item1.Description + "\t" + (p.Item1.UserModifiable ? 1 : 0) + "\t0");
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => _file.GroupRows.Count;
        public bool IsEmpty => Size == 0;

        // Revit's Item is also reached as get_Item(name); the indexer keeps another metadata name so both compile.
        [System.Runtime.CompilerServices.IndexerName("GroupByName")]
        public DefinitionGroup this[string name] =>
            _file.GroupRows.Where(g => g.Item2 == name).Select(g => new DefinitionGroup(_file, g.Item1, g.Item2)).FirstOrDefault();
        public DefinitionGroup get_Item(string name) => this[name];

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group already exists.");
            int id = _file.GroupRows.Select(g => g.Item1).DefaultIfEmpty(0).Max() + 1;
            _file.GroupRows.Add(Tuple.Create(id, name));
            _file.Save();
            return new DefinitionGroup(_file, id, name);
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() =>
            _file.GroupRows.Select(g => new DefinitionGroup(_file, g.Item1, g.Item2)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        private readonly DefinitionFile _file;
        private readonly int _id;
        internal DefinitionGroup(DefinitionFile file, int id, string name) { _file = file; _id = id; Name = name; }
        public string Name { get; }
        public Definitions Definitions => new Definitions(_file, _id);
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly int _group;
        internal Definitions(DefinitionFile file, int group) { _file = file; _group = group; }
        private IEnumerable<ExternalDefinition> Mine => _file.ParamRows.Where(p => p.Item2 == _group).Select(p => p.Item1);
        public int Size => Mine.Count();
        public bool IsEmpty => Size == 0;
        [System.Runtime.CompilerServices.IndexerName("DefinitionByName")]
        public Definition this[string name] => Mine.FirstOrDefault(d => d.Name == name);
        public Definition get_Item(string name) => this[name];
        public bool Contains(Definition definition) => Mine.Any(d => d.Name == definition?.Name);

        /// <summary>As Revit: a name or GUID already in the file cannot be created again.</summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            Guid guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (_file.ParamRows.Any(p => p.Item1.GUID == guid) || this[options.Name] != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter already exists in the shared parameter file.");
            var def = new ExternalDefinition(options.Name, guid)
            { DataType = options.DataType, Description = options.Description ?? "", Visible = options.Visible, UserModifiable = options.UserModifiable };
            _file.ParamRows.Add(Tuple.Create(def, _group));
            _file.Save();
            return def;
        }

        public IEnumerator<Definition> GetEnumerator() => Mine.Cast<Definition>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static class SharedParameterTypes
    {
        internal static ForgeTypeId FromFileType(string t)
        {
            switch (t)
            {
                case "TEXT": return SpecTypeId.String.Text;
                case "INTEGER": return SpecTypeId.Int.Integer;
                case "YESNO": return SpecTypeId.Boolean.YesNo;
                case "LENGTH": return SpecTypeId.Length;
                case "AREA": return SpecTypeId.Area;
                case "VOLUME": return SpecTypeId.Volume;
                case "ANGLE": return SpecTypeId.Angle;
                case "MASS": return SpecTypeId.Mass;
                default: return SpecTypeId.Number;
            }
        }

        internal static string ToFileType(ForgeTypeId t)
        {
            if (t == SpecTypeId.String.Text || t == SpecTypeId.String.MultilineText) return "TEXT";
            if (t == SpecTypeId.Int.Integer) return "INTEGER";
            if (t == SpecTypeId.Boolean.YesNo) return "YESNO";
            if (t == SpecTypeId.Length) return "LENGTH";
            if (t == SpecTypeId.Area) return "AREA";
            if (t == SpecTypeId.Volume) return "VOLUME";
            if (t == SpecTypeId.Angle) return "ANGLE";
            if (t == SpecTypeId.Mass) return "MASS";
            return "NUMBER";
        }

        internal static StorageType StorageOf(ForgeTypeId t) =>
            t == SpecTypeId.String.Text || t == SpecTypeId.String.MultilineText ? StorageType.String
            : t == SpecTypeId.Int.Integer || t == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
    }

    /// <summary>The project element of a shared parameter bound in the document.</summary>
    public class SharedParameterElement : Element
    {
        internal ExternalDefinition Definition;
        public SharedParameterElement() { }
        public Guid GuidValue => Definition.GUID;
        public InternalDefinition GetDefinition() => new InternalDefinition(Definition.Name) { DataType = Definition.DataType };

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    /// <summary>The document's parameter bindings (Document.ParameterBindings).</summary>
    public abstract class DefinitionBindingMap : IEnumerable
    {
        public abstract DefinitionBindingMapIterator ForwardIterator();
        public abstract IEnumerator GetEnumerator();
    }

    public class BindingMap : DefinitionBindingMap
    {
        private readonly Document _doc;
        internal readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();
        internal BindingMap(Document doc) { _doc = doc; }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Contains(Definition key) => IndexOf(key) >= 0;
        public Binding this[Definition key] { get { int i = IndexOf(key); return i < 0 ? null : Items[i].Value; } }

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (Contains(key)) return false;
            return ReInsert(key, item, groupTypeId);
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.Data);
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            ExternalDefinition ext = key as ExternalDefinition
                ?? _doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.Definition.Name == key.Name)?.Definition;
            if (ext != null && SharedParameterElement.Lookup(_doc, ext.GUID) == null)
                _doc.AddElement(new SharedParameterElement { Definition = ext, Name = ext.Name });
            int i = IndexOf(key);
            var entry = new KeyValuePair<Definition, Binding>(i >= 0 ? Items[i].Key : key, item);
            if (i >= 0) Items[i] = entry; else Items.Add(entry);
            foreach (Element e in _doc.Elements) Apply(e, entry);
            return true;
        }

        /// <summary>Gives an element the bound parameters of its category (a new element gets them as it is made).</summary>
        internal void Apply(Element e)
        {
            foreach (var entry in Items.ToList()) Apply(e, entry);
        }

        private void Apply(Element e, KeyValuePair<Definition, Binding> entry)
        {
            Binding item = entry.Value;
            ExternalDefinition ext = entry.Key as ExternalDefinition
                ?? _doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(x => x.Definition.Name == entry.Key.Name)?.Definition;
            bool wanted = item is TypeBinding ? e is ElementType : !(e is ElementType);
            if (!wanted || e.Category == null || !item.Categories.Contains(e.Category)) return;
            StorageType st = SharedParameterTypes.StorageOf(entry.Key.DataType ?? ext?.DataType);
            if (ext != null) e.AddParameter(ext, st); else e.AddParameter(entry.Key.Name, st);
        }

        public bool Remove(Definition key) { int i = IndexOf(key); if (i < 0) return false; Items.RemoveAt(i); return true; }
        /// <summary>As in Revit, the keys are the project's (internal) definitions, a shared one with its element's id.</summary>
        public override DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items.Select(p => new KeyValuePair<Definition, Binding>(
            p.Key is ExternalDefinition ext ? new InternalDefinition(ext.Name) { DataType = ext.DataType, SharedId = SharedParameterElement.Lookup(_doc, ext.GUID)?.Id } : p.Key, p.Value)).ToList());
        public override IEnumerator GetEnumerator() => Items.Select(p => p.Value).ToList().GetEnumerator();

        private int IndexOf(Definition key) => key == null ? -1 : Items.FindIndex(p => p.Key.Name == key.Name);
    }

    public class DefinitionBindingMapIterator : IEnumerator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public Definition Key => _items[_i].Key;
        public object Current => _items[_i].Value;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    public partial class Document
    {
        private BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ?? (_bindings = new BindingMap(this));
    }

    public class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }

        /// <summary>The element's parameter with this id (a shared parameter's element id finds it by GUID).</summary>
        internal Parameter Of(Element e)
        {
            if (e.Document?.GetElement(Parameter) is SharedParameterElement spe) return e.get_Parameter(spe.GuidValue);
            return e.Parameters.FirstOrDefault(p => p.Id == Parameter);
        }
    }

    public abstract class FilterNumericRuleEvaluator { internal abstract bool Test(int cmp); }
    public class FilterNumericGreater : FilterNumericRuleEvaluator { internal override bool Test(int cmp) => cmp > 0; }
    public class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator { internal override bool Test(int cmp) => cmp >= 0; }
    public class FilterNumericEquals : FilterNumericRuleEvaluator { internal override bool Test(int cmp) => cmp == 0; }
    public class FilterNumericLess : FilterNumericRuleEvaluator { internal override bool Test(int cmp) => cmp < 0; }
    public class FilterNumericLessOrEqual : FilterNumericRuleEvaluator { internal override bool Test(int cmp) => cmp <= 0; }

    public abstract class FilterRule { internal abstract bool Passes(Element e); }

    public class FilterIntegerRule : FilterRule
    {
        private readonly ParameterValueProvider _provider;
        private readonly FilterNumericRuleEvaluator _evaluator;
        private readonly int _value;
        public FilterIntegerRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, int ruleValue)
        { _provider = valueProvider; _evaluator = evaluator; _value = ruleValue; }
        internal override bool Passes(Element e)
        {
            Parameter p = _provider.Of(e);
            return p != null && p.HasValue && _evaluator.Test(p.AsInteger().CompareTo(_value));
        }
    }

    public class FilterDoubleRule : FilterRule
    {
        private readonly ParameterValueProvider _provider;
        private readonly FilterNumericRuleEvaluator _evaluator;
        private readonly double _value, _epsilon;
        public FilterDoubleRule(ParameterValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon)
        { _provider = valueProvider; _evaluator = evaluator; _value = ruleValue; _epsilon = epsilon; }
        public double RuleValue => _value;
        public double Epsilon => _epsilon;
        internal override bool Passes(Element e)
        {
            Parameter p = _provider.Of(e) ?? (_provider.Parameter.Value < 0 ? e.get_Parameter((BuiltInParameter)_provider.Parameter.Value) : null);
            if (p == null || !p.HasValue) return false;
            double d = p.AsDouble() - _value;
            return _evaluator.Test(Math.Abs(d) <= _epsilon ? 0 : Math.Sign(d));
        }
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : base(false) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(FilterRule rule, bool inverted) : base(inverted) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) : base(false) { _rules = rules.ToList(); }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted) : base(inverted) { _rules = rules.ToList(); }
        public IList<FilterRule> GetRules() => _rules.ToList();
        protected override bool Test(Element element) => _rules.All(r => r.Passes(element));
    }
}
