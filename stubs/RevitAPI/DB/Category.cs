// Stand-in for Revit's API (Autodesk.Revit.DB.Category, Categories, CategorySet): Revit is a host program and is not rebuilt here.
// A document's categories are made on demand from BuiltInCategory, one object per category and document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public class Category : APIObject
    {
        private readonly Dictionary<string, Category> _subs = new Dictionary<string, Category>();

        internal Category(ElementId id, string name, BuiltInCategory builtIn, CategoryType type, Category parent)
        {
            Id = id; Name = name; BuiltInCategory = builtIn; CategoryType = type; Parent = parent;
        }

        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        public bool CanAddSubcategory => Parent == null;
        public bool IsCuttable { get; set; }
        public bool IsTagCategory => BuiltInCategory.ToString().EndsWith("Tags", StringComparison.Ordinal);
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public CategoryNameMap SubCategories => new CategoryNameMap(_subs);
        public bool IsValid => true;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document?.Settings.Categories.get_Item(categoryId);
        /// <summary>
        /// A subcategory's id is no BuiltInCategory value, so this overload gives null for a
        /// subcategory in this stub, whereas Revit also finds subcategories by their id.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId == null ? null : document?.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);

        internal Document Doc;
        private readonly Dictionary<GraphicsStyleType, int> _lineWeights = new Dictionary<GraphicsStyleType, int>();
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => _lineWeights.TryGetValue(graphicsStyleType, out int w) ? w : (int?)null;
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => _lineWeights[graphicsStyleType] = lineWeight;

        /// <summary>The category's line style of that kind (made the first time it is asked for).</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (Doc == null) return null;
            return Doc.Elements.OfType<GraphicsStyle>().FirstOrDefault(g => g.GraphicsStyleCategory == this && g.GraphicsStyleType == graphicsStyleType)
                ?? Doc.AddElement(new GraphicsStyle { Name = Name, GraphicsStyleCategory = this, GraphicsStyleType = graphicsStyleType });
        }

        public bool get_Visible(View view) => view == null || !view.HiddenCategories.Contains(Id);
        public void set_Visible(View view, bool visible) => view?.SetCategoryHidden(Id, !visible);

        internal Category AddSub(string name, long id)
        {
            if (!_subs.TryGetValue(name, out Category c))
                _subs[name] = c = new Category(new ElementId(id), name, BuiltInCategory.INVALID, CategoryType, this) { Doc = Doc };
            return c;
        }

        /// <summary>"OST_StructuralColumns" → "Structural Columns".</summary>
        internal static string NameOf(BuiltInCategory bic)
        {
            string n = bic.ToString();
            if (n.StartsWith("OST_", StringComparison.Ordinal)) n = n.Substring(4);
            return Regex.Replace(n.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ").Trim();
        }

        internal static CategoryType TypeOf(BuiltInCategory bic)
        {
            string n = bic.ToString();
            if (n.EndsWith("Tags", StringComparison.Ordinal) || n.Contains("Dimension") || n.Contains("TextNotes")
                || n.Contains("Viewport") || n.Contains("Lines") || n.Contains("Grids") || n.Contains("Levels")
                || n.Contains("Sheets") || n.Contains("Views") || n.Contains("Schedule") || n.Contains("TitleBlocks")
                || n.Contains("SpotElevations") || n.Contains("DetailComponents") || n.Contains("SectionBox") || n.Contains("CLines"))
                return CategoryType.Annotation;
            return CategoryType.Model;
        }

        /// <summary>The category an element of this class has in Revit when the model gives none.</summary>
        internal static Category Default(Document doc, Element e)
        {
            BuiltInCategory bic;
            switch (e)
            {
                case Wall _: case WallType _: bic = BuiltInCategory.OST_Walls; break;
                case Floor _: case FloorType _: bic = BuiltInCategory.OST_Floors; break;
                case RoofBase _: case RoofType _: bic = BuiltInCategory.OST_Roofs; break;
                case Level _: bic = BuiltInCategory.OST_Levels; break;
                case Grid _: bic = BuiltInCategory.OST_Grids; break;
                case ViewSheet _: bic = BuiltInCategory.OST_Sheets; break;
                case ViewSchedule _: bic = BuiltInCategory.OST_Schedules; break;
                case View _: bic = BuiltInCategory.OST_Views; break;
                case Viewport _: bic = BuiltInCategory.OST_Viewports; break;
                case Material _: bic = BuiltInCategory.OST_Materials; break;
                case TextNote _: bic = BuiltInCategory.OST_TextNotes; break;
                case Dimension _: bic = BuiltInCategory.OST_Dimensions; break;
                case ProjectInfo _: bic = BuiltInCategory.OST_ProjectInformation; break;
                case Autodesk.Revit.DB.Architecture.Room _: bic = BuiltInCategory.OST_Rooms; break;
                case Autodesk.Revit.DB.Structure.Rebar _: bic = BuiltInCategory.OST_Rebar; break;
                case Plumbing.Pipe _: bic = BuiltInCategory.OST_PipeCurves; break;
                case Plumbing.FlexPipe _: bic = BuiltInCategory.OST_FlexPipeCurves; break;
                case Plumbing.PipeInsulation _: bic = BuiltInCategory.OST_PipeInsulations; break;
                case Mechanical.Duct _: bic = BuiltInCategory.OST_DuctCurves; break;
                case Mechanical.FlexDuct _: bic = BuiltInCategory.OST_FlexDuctCurves; break;
                case Mechanical.DuctInsulation _: bic = BuiltInCategory.OST_DuctInsulations; break;
                case Mechanical.Space _: bic = BuiltInCategory.OST_MEPSpaces; break;
                case Electrical.CableTray _: bic = BuiltInCategory.OST_CableTray; break;
                case Electrical.Conduit _: bic = BuiltInCategory.OST_Conduit; break;
                case Electrical.ElectricalSystem _: bic = BuiltInCategory.OST_ElectricalCircuit; break;
                default: return null;
            }
            return doc.Settings.Categories.get_Item(bic);
        }
    }

    public class Categories : APIObject, IEnumerable<Category>
    {
        private readonly Dictionary<long, Category> _byId = new Dictionary<long, Category>();
        private readonly Document _doc;
        private long _nextSub = 3000001;

        internal Categories(Document doc) { _doc = doc; }

        public int Size => _byId.Count;
        public bool IsEmpty => _byId.Count == 0;

        public Category get_Item(BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID || !Enum.IsDefined(typeof(BuiltInCategory), categoryId)) return null;
            if (!_byId.TryGetValue((long)categoryId, out Category c))
                _byId[(long)categoryId] = c = new Category(new ElementId(categoryId), Category.NameOf(categoryId), categoryId,
                    Category.TypeOf(categoryId), null) { Doc = _doc };
            return c;
        }

        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);

        public Category get_Item(string name)
        {
            Category c = _byId.Values.FirstOrDefault(x => x.Name == name);
            if (c != null) return c;
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID && Category.NameOf(bic) == name) return get_Item(bic);
            return null;
        }

        public bool Contains(string name) => get_Item(name) != null;

        public Category NewSubcategory(Category parentCategory, string name) => parentCategory.AddSub(name, _nextSub++);

        public IEnumerator<Category> GetEnumerator()
        {
            // This stub first makes a category for every defined BuiltInCategory, so enumerating
            // yields all of them, whereas Revit lists only the categories the document actually
            // has.
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) get_Item(bic);
            return _byId.Values.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> _map;
        internal CategoryNameMap(Dictionary<string, Category> map) { _map = map; }
        public int Size => _map.Count;
        public bool IsEmpty => _map.Count == 0;
        public bool Contains(string name) => _map.ContainsKey(name);
        public Category get_Item(string name) { _map.TryGetValue(name, out Category c); return c; }
        public IEnumerator<Category> GetEnumerator() => _map.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A set of categories, as Revit's CategorySet.</summary>
    public class CategorySet : APIObject, IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category)
        {
            if (category == null || _items.Any(c => c.Id == category.Id)) return false;
            _items.Add(category);
            return true;
        }
        public bool Erase(Category category) => _items.RemoveAll(c => c.Id == category?.Id) > 0;
        public bool Contains(Category category) => _items.Any(c => c.Id == category?.Id);
        public void Clear() => _items.Clear();
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public CategorySetIterator ForwardIterator() => new CategorySetIterator(_items);
    }

    public class CategorySetIterator : IEnumerator
    {
        private readonly List<Category> _items;
        private int _i = -1;
        internal CategorySetIterator(List<Category> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    /// <summary>A set of elements, as Revit's ElementSet (the command's "elements" argument).</summary>
    public class ElementSet : APIObject, IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element)
        {
            if (element == null || _items.Contains(element)) return false;
            _items.Add(element);
            return true;
        }
        public bool Erase(Element element) => _items.Remove(element);
        public bool Contains(Element element) => _items.Contains(element);
        public void Clear() => _items.Clear();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public ElementSetIterator ForwardIterator() => new ElementSetIterator(_items);
    }

    public class ElementSetIterator : IEnumerator
    {
        private readonly List<Element> _items;
        private int _i = -1;
        internal ElementSetIterator(List<Element> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// IsValid is fixed at true in this stub, and InvalidColorValue is plain black, so it still
        /// reports valid; in Revit, IsValid is false for InvalidColorValue.
        /// </summary>
        public bool IsValid => true;
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }
}
