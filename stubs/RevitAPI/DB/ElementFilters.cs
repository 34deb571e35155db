// Stand-in for Revit's API (Autodesk.Revit.DB element filters): Revit is a host program and is not rebuilt here.
// Each filter tests an element as Revit's does, as far as the stand-in's elements carry the data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        /// <summary>
        /// The validity flag is fixed at true in this stub and Dispose does nothing, so a disposed
        /// filter still reads as valid; in Revit a disposed filter reports false.
        /// </summary>
        public bool IsValidObject => true;

        protected abstract bool Test(Element element);

        /// <summary>
        /// A null element gives false here instead of an exception, as Revit gives for a null
        /// argument. The Inverted flag flips the outcome through the inequality: for example, Test
        /// true with Inverted true gives false. Logical filters ask each child through
        /// PassesFilter, so each child's own Inverted flag still applies inside an And or Or.
        /// </summary>
        public bool PassesFilter(Element element) => element != null && Test(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document?.GetElement(id));
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { protected ElementQuickFilter(bool inverted) : base(inverted) { } }
    public abstract class ElementSlowFilter : ElementFilter { protected ElementSlowFilter(bool inverted) : base(inverted) { } }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => Filters.ToList();
        public void SetFilters(IList<ElementFilter> filters) { Filters.Clear(); Filters.AddRange(filters); }
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        protected override bool Test(Element e) => Filters.Any(f => f.PassesFilter(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new[] { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        protected override bool Test(Element e) => Filters.All(f => f.PassesFilter(e));
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        protected override bool Test(Element e) => e.Category != null && e.Category.Id == CategoryId;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        { _ids = new HashSet<ElementId>(categories.Select(c => new ElementId(c))); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted)
        { _ids = new HashSet<ElementId>(categoryIds); }
        public ICollection<ElementId> GetCategoryIds() => _ids.ToList();
        protected override bool Test(Element e) => e.Category != null && _ids.Contains(e.Category.Id);
    }

    public class ElementClassFilter : ElementQuickFilter
    {
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { ElementClass = type; }
        public Type ElementClass { get; }
        /// <summary>
        /// Any Type is accepted here and tested with IsInstanceOfType, whereas Revit rejects a type
        /// that is not an element class when the filter is built.
        /// </summary>
        protected override bool Test(Element e) => ElementClass.IsInstanceOfType(e);
    }

    public class ElementMulticlassFilter : ElementQuickFilter
    {
        private readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> types) : this(types, false) { }
        public ElementMulticlassFilter(IList<Type> types, bool inverted) : base(inverted) { _types = types.ToList(); }
        protected override bool Test(Element e) => _types.Any(t => t.IsInstanceOfType(e));
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : base(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        protected override bool Test(Element e) => e is ElementType;
    }

    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        private readonly ElementId _viewId;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted) { _viewId = viewId; }
        protected override bool Test(Element e) => e.OwnerViewId == _viewId;
    }

    public class ElementLevelFilter : ElementQuickFilter
    {
        private readonly ElementId _levelId;
        public ElementLevelFilter(ElementId levelId) : this(levelId, false) { }
        public ElementLevelFilter(ElementId levelId, bool inverted) : base(inverted) { _levelId = levelId; }
        protected override bool Test(Element e) => e.LevelId == _levelId;
    }

    public class ElementIdSetFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }
        protected override bool Test(Element e) => _ids.Contains(e.Id);
    }

    public class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }
        protected override bool Test(Element e) => !_ids.Contains(e.Id);
    }

    public class FamilySymbolFilter : ElementQuickFilter
    {
        private readonly ElementId _familyId;
        public FamilySymbolFilter(ElementId familyId) : base(false) { _familyId = familyId; }
        protected override bool Test(Element e) => e is FamilySymbol s && s.Family?.Id == _familyId;
    }

    public class FamilyInstanceFilter : ElementSlowFilter
    {
        private readonly ElementId _symbolId;
        /// <summary>
        /// The document argument is ignored in this stub, so the symbol id is not checked against
        /// any document. Only an element that is a FamilyInstance and whose type id equals the
        /// given id passes.
        /// </summary>
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) : base(false) { _symbolId = familySymbolId; }
        protected override bool Test(Element e) => e is FamilyInstance && e.GetTypeId() == _symbolId;
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0.0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0.0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        protected override bool Test(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            return bb != null && _outline.Intersects(new Outline(bb.Min, bb.Max), _tolerance);
        }
    }

    /// <summary>
    /// Stand-in: another element intersects when the two boxes meet (touching counts); the stand-in holds no general
    /// solid–solid intersection, so the boxes stand for the geometry.
    /// </summary>
    public class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element _element;
        public ElementIntersectsElementFilter(Element element) : this(element, false) { }
        public ElementIntersectsElementFilter(Element element, bool inverted) : base(inverted) { _element = element; }
        public Element GetElement() => _element;
        protected override bool Test(Element e)
        {
            BoundingBoxXYZ a = _element.get_BoundingBox(null), b = e.get_BoundingBox(null);
            return e.Id != _element.Id && a != null && b != null && new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0.0);
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline _outline;
        private readonly double _tolerance;
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, 0.0, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : this(outline, 0.0, inverted) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { _outline = outline; _tolerance = tolerance; }
        protected override bool Test(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            return bb != null && _outline.Contains(bb.Min, _tolerance) && _outline.Contains(bb.Max, _tolerance);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        private readonly XYZ _point;
        private readonly double _tolerance;
        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0.0, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) : this(point, tolerance, false) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance, bool inverted) : base(inverted) { _point = point; _tolerance = tolerance; }
        protected override bool Test(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            return bb != null && new Outline(bb.Min, bb.Max).Contains(_point, _tolerance);
        }
    }

}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Passes elements that carry an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        private readonly Guid _schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) : base(false) { _schemaGuid = schemaGuid; }
        protected override bool Test(Element e) => e.HasEntity(_schemaGuid);
    }
}

namespace Autodesk.Revit.DB
{
    public class FilterElementIdRule : FilterRule
    {
        private readonly ElementId _parameter;
        private readonly ElementId _value;
        private readonly bool _equal;
        internal FilterElementIdRule(ElementId parameter, ElementId value, bool equal) { _parameter = parameter; _value = value; _equal = equal; }
        internal override bool Passes(Element e)
        {
            // The parameter id is always cast to a built-in parameter, so only built-in parameters
            // are found. Revit's id rule also reads shared and project parameters. An element
            // without the parameter, or with an empty one, fails the rule whether the rule tests
            // for equality or inequality.
            Parameter p = e.get_Parameter((BuiltInParameter)_parameter.Value);
            if (p == null || !p.HasValue) return false;
            return (p.AsElementId() == _value) == _equal;
        }
    }

    public class FilterStringRule : FilterRule
    {
        private readonly ElementId _parameter;
        private readonly Func<string, bool> _test;
        internal FilterStringRule(ElementId parameterId, string ruleString, Func<string, bool> test) { _parameter = parameterId; RuleString = ruleString; _test = test; }
        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
            : this(valueProvider.Parameter, ruleString, s => evaluator.Test(s, ruleString)) { _evaluator = evaluator; }
        private readonly FilterStringRuleEvaluator _evaluator;
        public FilterStringRuleEvaluator GetEvaluator() => _evaluator;
        public string RuleString { get; }
        public ElementId GetRuleParameter() => _parameter;
        internal override bool Passes(Element e)
        {
            Parameter p = e.GetOrderedParameters().FirstOrDefault(x => x.Id == _parameter)
                          ?? (_parameter.Value < 0 ? e.get_Parameter((BuiltInParameter)_parameter.Value) : null);
            return _test(p == null || !p.HasValue ? "" : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "");
        }
    }

    public class FilterInverseRule : FilterRule
    {
        public FilterInverseRule(FilterRule inner) { InnerRule = inner; }
        public FilterRule InnerRule { get; }
        public FilterRule GetInnerRule() => InnerRule;
        internal override bool Passes(Element e) => !InnerRule.Passes(e);
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterElementIdRule(parameter, value, true);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => new FilterElementIdRule(parameter, value, false);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringEquals(), value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(new ParameterValueProvider(parameter), new FilterNumericEquals(), value, epsilon);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringContains(), value);
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value) => new FilterInverseRule(CreateContainsRule(parameter, value));
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringBeginsWith(), value);
    }

    public abstract class FilterStringRuleEvaluator { internal abstract bool Test(string value, string rule); }
    public class FilterStringEquals : FilterStringRuleEvaluator
    { internal override bool Test(string value, string rule) => string.Equals(value, rule, StringComparison.OrdinalIgnoreCase); }
    public class FilterStringContains : FilterStringRuleEvaluator
    { internal override bool Test(string value, string rule) => value.IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0; }
    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    { internal override bool Test(string value, string rule) => value.StartsWith(rule, StringComparison.OrdinalIgnoreCase); }

    public class FilterElement : Element
    {
        public FilterElement() { }
        public static bool IsNameUnique(Document aDocument, string name) => !aDocument.Elements.OfType<FilterElement>().Any(f => f.Name == name);
    }

    public static class ParameterFilterUtilities
    {
        /// <summary>The parameters that the document's elements of every one of the categories (or their types) carry.</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document aDoc, ICollection<ElementId> categories)
        {
            HashSet<ElementId> common = null;
            foreach (ElementId cat in categories)
            {
                var ids = new HashSet<ElementId>(aDoc.Elements.Where(e => e.Category?.Id == cat)
                    .SelectMany(e => e.GetOrderedParameters().Concat(aDoc.GetElement(e.GetTypeId())?.GetOrderedParameters() ?? new List<Parameter>()))
                    .Select(p => p.Id));
                if (common == null) common = ids; else common.IntersectWith(ids);
            }
            // Common parameters are gathered only from elements already in the document, from
            // their own parameters and their types' parameters. A category with no elements
            // therefore gives an empty set, and its intersection then empties the whole result.
            // Revit derives these from the category definitions instead. An empty category list
            // gives an empty list.
            return (ICollection<ElementId>)common ?? new List<ElementId>();
        }
    }

    /// <summary>A view filter: categories and an element filter; views apply it with their overrides.</summary>
    public class ParameterFilterElement : FilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _filter;

        public ParameterFilterElement() { }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            var f = new ParameterFilterElement { Name = name, _categories = categories.ToList(), _filter = elementFilter };
            return document.AddElement(f);
        }

        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter) =>
            categories != null && categories.Count > 0 && elementFilter != null;

        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public void SetCategories(ICollection<ElementId> categories) { _categories = categories.ToList(); Touch(false); }
        public ElementFilter GetElementFilter() => _filter;
        public bool SetElementFilter(ElementFilter elementFilter) { _filter = elementFilter; Touch(false); return true; }

        /// <summary>Stand-in: whether the element is one this filter selects (its category and its filter).</summary>
        public bool Selects(Element e) => e?.Category != null && _categories.Contains(e.Category.Id) && (_filter == null || _filter.PassesFilter(e));
    }
}
