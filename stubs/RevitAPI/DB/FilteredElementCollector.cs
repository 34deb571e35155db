// Stand-in for Revit's API (Autodesk.Revit.DB.FilteredElementCollector): Revit is a host program and is not rebuilt here.
// The collector filters the elements its document holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private IEnumerable<Element> _query;

        public FilteredElementCollector(Document document)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _query = document.Elements.ToList();
        }

        /// <summary>Elements in the view: what it owns, and the model elements (not types, views or other views' own).</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _query = _query.Where(e => e.OwnerViewId == viewId
                || (e.OwnerViewId == ElementId.InvalidElementId && !(e is ElementType) && !(e is View) && !(e is ProjectInfo) && e.Category != null));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The input element id collection is empty.");
            var ids = new HashSet<ElementId>(elementIds);
            _query = _query.Where(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Where(Func<Element, bool> pass)
        {
            _query = _query.Where(pass);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
        public FilteredElementCollector WhereElementIsCurveDriven() => Where(e => e.Location is LocationCurve);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<ElementId>(idsToExclude ?? new List<ElementId>());
            return Where(e => !ids.Contains(e.Id));
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            List<Element> mine = _query.ToList();
            var seen = new HashSet<ElementId>(mine.Select(e => e.Id));
            _query = mine.Concat(other.Where(e => !seen.Contains(e.Id))).ToList();
            return this;
        }

        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            var ids = new HashSet<ElementId>(other.Select(e => e.Id));
            return Where(e => ids.Contains(e.Id));
        }

        public IList<Element> ToElements() => _query.ToList();
        public ICollection<ElementId> ToElementIds() => _query.Select(e => e.Id).ToList();
        public Element FirstElement() => _query.FirstOrDefault();
        public ElementId FirstElementId() => _query.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _query.Count();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(_query.ToList());
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(_query.Select(e => e.Id).ToList());
        public bool IsValidObject => true;

        public IEnumerator<Element> GetEnumerator() => _query.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly List<Element> _items;
        private int _i = -1;
        internal FilteredElementIterator(List<Element> items) { _items = items; }
        public Element Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public bool IsDone() => _i >= _items.Count;
        public Element GetCurrent() => Current;
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly List<ElementId> _items;
        private int _i = -1;
        internal FilteredElementIdIterator(List<ElementId> items) { _items = items; }
        public ElementId Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }
}
