// Stand-in for Revit's API (Autodesk.Revit.DB schedules: ScheduleDefinition, ScheduleField, SchedulableField, ScheduleFilter,
// ScheduleSortGroupField, TableData, TableSectionData, ScheduleSheetInstance): Revit is a host program and is not rebuilt
// here. A schedule's table is built from its definition and the document's elements when it is read: the header holds
// the title, the body the column headings and one row an element (or a group, when not itemized), filtered and sorted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5 }
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4 }
    public enum ScheduleFilterType { Equal = 2, NotEqual = 3, GreaterThan = 4, GreaterThanOrEqual = 5, LessThan = 6, LessThanOrEqual = 7, Contains = 8, NotContains = 9, BeginsWith = 10, NotBeginsWith = 11, EndsWith = 12, NotEndsWith = 13, HasValue = 14, HasNoValue = 15 }
    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }
    public enum ScheduleHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
    public enum ScheduleVerticalAlignment { Top = 0, Middle = 1, Bottom = 2 }
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public class SchedulableField
    {
        internal string Name;
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; } = ScheduleFieldType.Instance;
        public ElementId ParameterId { get; } = ElementId.InvalidElementId;
        /// <summary>
        /// The document is never read. A field with no stored name gets "Count" or the text of its
        /// parameter id, where Revit gives the parameter's display name.
        /// </summary>
        public string GetName(Document doc) => Name ?? (FieldType == ScheduleFieldType.Count ? "Count" : ParameterId.ToString());
    }

    public class ScheduleField
    {
        internal ScheduleDefinition Owner;
        internal SchedulableField Source;
        private FormatOptions _format = new FormatOptions { UseDefault = true };
        private TableCellStyle _style = new TableCellStyle();

        public ScheduleFieldId FieldId { get; internal set; }
        public ElementId ParameterId => Source.ParameterId;
        public ScheduleFieldType FieldType => Source.FieldType;
        public string ColumnHeading { get; set; } = "";
        public bool IsHidden { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public double GridColumnWidth { get; set; } = 1.0 / 12;
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        public ScheduleVerticalAlignment VerticalAlignment { get; set; }
        public double SheetColumnWidth { get => GridColumnWidth; set => GridColumnWidth = value; }
        /// <summary>Revit decides by the field's type; the stand-in lets every field total.</summary>
        public bool CanTotal() => true;
        public string GetName() => Source.Name ?? Source.GetName(null);
        internal IList<TableCellCombinedParameterData> Combined;
        public bool IsCombinedParameterField => Combined != null;
        public IList<TableCellCombinedParameterData> GetCombinedParameters() => Combined?.ToList() ?? new List<TableCellCombinedParameterData>();
        public SchedulableField GetSchedulableField() => Source;
        public FormatOptions GetFormatOptions() => _format;
        public void SetFormatOptions(FormatOptions options) { _format = options; }
        public TableCellStyle GetStyle() => _style;
        public void SetStyle(TableCellStyle style) { _style = style; }
    }

    public class TableCellStyle
    {
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public double TextSize { get; set; }
        public string FontName { get; set; } = "";
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public VerticalAlignmentStyle FontVerticalAlignment { get; set; }
        public ElementId BorderLeftLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderRightLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderTopLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderBottomLineStyle { get; set; } = ElementId.InvalidElementId;

        private TableCellStyleOverrideOptions _overrides = new TableCellStyleOverrideOptions();
        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => _overrides.Copy();
        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options) { _overrides = options?.Copy() ?? new TableCellStyleOverrideOptions(); }
        public void ResetOverride() { _overrides = new TableCellStyleOverrideOptions(); }
        internal TableCellStyle Copy() { var c = (TableCellStyle)MemberwiseClone(); c._overrides = _overrides.Copy(); return c; }
    }

    /// <summary>Which parts of a cell style override the schedule's defaults.</summary>
    public class TableCellStyleOverrideOptions
    {
        public bool FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italics { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
        public bool BorderLeftLineStyle { get; set; }
        public bool BorderRightLineStyle { get; set; }
        public bool BorderTopLineStyle { get; set; }
        public bool BorderBottomLineStyle { get; set; }
        internal TableCellStyleOverrideOptions Copy() => (TableCellStyleOverrideOptions)MemberwiseClone();
    }

    public enum VerticalAlignmentStyle { Top = 16, Middle = 32, Bottom = 64 }

    /// <summary>A block of table cells (row and column numbers, both ends included).</summary>
    public class TableMergedCell
    {
        public TableMergedCell() { }
        public TableMergedCell(int top, int left, int bottom, int right) { Top = top; Left = left; Bottom = bottom; Right = right; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
        internal bool Holds(int row, int column) => row >= Top && row <= Bottom && column >= Left && column <= Right;
        internal bool Overlaps(TableMergedCell o) => o.Left <= Right && o.Right >= Left && o.Top <= Bottom && o.Bottom >= Top;
    }

    public enum HorizontalAlignmentStyle { Left = 1, Center = 2, Right = 4 }

    public class ScheduleFilter
    {
        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { Value = value; }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        internal object Value;
        public bool IsStringValue => Value is string;
        public bool IsIntegerValue => Value is int;
        public bool IsDoubleValue => Value is double;
        public string GetStringValue() => Value as string;
        public int GetIntegerValue() => Value is int i ? i : 0;
        public double GetDoubleValue() => Value is double d ? d : 0;
        public void SetValue(string value) { Value = value; }
        public void SetValue(int value) { Value = value; }
        public void SetValue(double value) { Value = value; }

        /// <summary>Compares a cell's text as Revit does: numbers by value, text without case.</summary>
        internal bool Passes(string text)
        {
            text = text ?? "";
            if (FilterType == ScheduleFilterType.HasValue) return text.Length > 0;
            if (FilterType == ScheduleFilterType.HasNoValue) return text.Length == 0;
            string v = Value is double d ? d.ToString(CultureInfo.InvariantCulture) : Value is ElementId id ? id.ToString() : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
            int cmp;
            if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
                cmp = a.CompareTo(b);
            else cmp = string.Compare(text, v, StringComparison.CurrentCultureIgnoreCase);
            switch (FilterType)
            {
                case ScheduleFilterType.Equal: return cmp == 0;
                case ScheduleFilterType.NotEqual: return cmp != 0;
                case ScheduleFilterType.GreaterThan: return cmp > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return cmp >= 0;
                case ScheduleFilterType.LessThan: return cmp < 0;
                case ScheduleFilterType.LessThanOrEqual: return cmp <= 0;
                case ScheduleFilterType.Contains: return text.IndexOf(v, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case ScheduleFilterType.NotContains: return text.IndexOf(v, StringComparison.CurrentCultureIgnoreCase) < 0;
                case ScheduleFilterType.BeginsWith: return text.StartsWith(v, StringComparison.CurrentCultureIgnoreCase);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(v, StringComparison.CurrentCultureIgnoreCase);
                case ScheduleFilterType.EndsWith: return text.EndsWith(v, StringComparison.CurrentCultureIgnoreCase);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(v, StringComparison.CurrentCultureIgnoreCase);
                default: return true;
            }
        }
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowFooterTitle { get; set; }
        public bool ShowFooterCount { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public class TableCellCombinedParameterData
    {
        private TableCellCombinedParameterData() { }
        public static TableCellCombinedParameterData Create() => new TableCellCombinedParameterData();
        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Separator { get; set; } = "";
    }

    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sorts = new List<ScheduleSortGroupField>();
        private int _nextId;
        internal ViewSchedule Owner;

        public ElementId CategoryId => Owner?.CategoryId ?? ElementId.InvalidElementId;
        public bool IsKeySchedule { get; internal set; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public string GrandTotalTitle { get; set; } = "Grand total";
        public bool ShowTitle { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;
        public bool ShowGridLines { get; set; } = true;
        public bool IsFilteredBySheet { get; set; }

        /// <summary>Count, then each parameter the elements of the schedule's category hold (instance, then type), then those bound to it.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId) { Name = "Count" } };
            var seen = new HashSet<string>();
            Document doc = Owner?.Document;
            if (doc == null) return result;
            foreach (Element e in Owner.RowElements())
            {
                Add(result, seen, e, ScheduleFieldType.Instance);
                if (doc.GetElement(e.GetTypeId()) is ElementType t) Add(result, seen, t, ScheduleFieldType.ElementType);
            }
            // The project's shared parameters bound to the schedule's category are schedulable before any element holds them.
            foreach (var b in doc.ParameterBindings.Items)
            {
                var type = b.Value is TypeBinding ? ScheduleFieldType.ElementType : ScheduleFieldType.Instance;
                ElementId id = doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(x => x.Definition.Name == b.Key.Name)?.Id;
                if (id != null && b.Value.Categories.Any(c => c.Id == CategoryId) && !result.Any(f => f.FieldType == type && f.Name == b.Key.Name))
                    result.Add(new SchedulableField(type, id) { Name = b.Key.Name });
            }
            // Built-in parameters are schedulable whether an element has been given a value or not.
            foreach (BuiltInParameter bip in Enum.GetValues(typeof(BuiltInParameter)))
                if (bip != BuiltInParameter.INVALID && seen.Add(ScheduleFieldType.Instance + "|" + new ElementId(bip)))
                    result.Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(bip)) { Name = bip.ToString() });
            // The list ends with every built-in parameter, whatever the category, while Revit
            // offers only the parameters that apply to the schedule's category.
            return result;
        }

        private static void Add(List<SchedulableField> result, HashSet<string> seen, Element e, ScheduleFieldType type)
        {
            foreach (Parameter p in e.Parameters)
                if (p?.Definition != null && seen.Add(type + "|" + p.Id))
                    result.Add(new SchedulableField(type, p.Id) { Name = p.Definition.Name });
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var f = new ScheduleField { Owner = this, Source = schedulableField, FieldId = new ScheduleFieldId(_nextId++), ColumnHeading = schedulableField.GetName(null) };
            _fields.Add(f);
            return f;
        }

        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(fieldType, ElementId.InvalidElementId);

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) =>
            AddField(GetSchedulableFields().FirstOrDefault(s => s.FieldType == fieldType && s.ParameterId == parameterId)
                     ?? new SchedulableField(fieldType, parameterId));

        public ScheduleField InsertField(SchedulableField schedulableField, int index)
        {
            ScheduleField f = AddField(schedulableField);
            _fields.Remove(f);
            _fields.Insert(index, f);
            return f;
        }

        /// <summary>One column made of several parameters, each with its prefix, suffix and separator.</summary>
        public ScheduleField InsertCombinedParameterField(IList<TableCellCombinedParameterData> data, string name, int index)
        {
            if (data == null || data.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No parameters to combine.");
            ScheduleField f = InsertField(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId) { Name = name }, index);
            f.Combined = data.ToList();
            return f;
        }

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);
        public ScheduleFieldId GetFieldId(int index) => _fields[index].FieldId;
        public int GetFieldIndex(ScheduleFieldId fieldId) => _fields.FindIndex(f => f.FieldId == fieldId);
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public void SetFieldOrder(IList<ScheduleFieldId> order) { var byId = _fields.ToList(); _fields.Clear(); _fields.AddRange(order.Select(id => byId.First(f => f.FieldId == id))); }
        public void RemoveField(ScheduleFieldId fieldId) { _fields.RemoveAll(f => f.FieldId == fieldId); _filters.RemoveAll(f => f.FieldId == fieldId); _sorts.RemoveAll(s => s.FieldId == fieldId); }
        public void RemoveField(int index) => RemoveField(_fields[index].FieldId);

        public void AddFilter(ScheduleFilter filter) { Check(filter.FieldId); _filters.Add(filter); }
        public int GetFilterCount() => _filters.Count;
        public ScheduleFilter GetFilter(int index) => _filters[index];
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public void SetFilter(int index, ScheduleFilter filter) { Check(filter.FieldId); _filters[index] = filter; }
        public void RemoveFilter(int index) => _filters.RemoveAt(index);
        public void ClearFilters() => _filters.Clear();

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField) { Check(sortGroupField.FieldId); _sorts.Add(sortGroupField); }
        public int GetSortGroupFieldCount() => _sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _sorts[index];
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sorts.ToList();
        public void ClearSortGroupFields() => _sorts.Clear();
        public void RemoveSortGroupField(int index) => _sorts.RemoveAt(index);
        public void InsertSortGroupField(ScheduleSortGroupField sortGroupField, int index) { Check(sortGroupField.FieldId); _sorts.Insert(index, sortGroupField); }

        private void Check(ScheduleFieldId id)
        {
            if (GetField(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schedule.");
        }

        internal void CopyTo(ScheduleDefinition d)
        {
            d._nextId = _nextId; d.IsItemized = IsItemized; d.ShowGrandTotal = ShowGrandTotal; d.ShowGrandTotalTitle = ShowGrandTotalTitle;
            d.GrandTotalTitle = GrandTotalTitle; d.ShowTitle = ShowTitle; d.ShowHeaders = ShowHeaders;
            foreach (ScheduleField f in _fields)
                d._fields.Add(new ScheduleField { Owner = d, Source = f.Source, FieldId = f.FieldId, ColumnHeading = f.ColumnHeading, IsHidden = f.IsHidden, DisplayType = f.DisplayType, GridColumnWidth = f.GridColumnWidth });
            foreach (ScheduleFilter f in _filters) d._filters.Add(new ScheduleFilter(f.FieldId, f.FilterType) { Value = f.Value });
            foreach (ScheduleSortGroupField s in _sorts) d._sorts.Add(new ScheduleSortGroupField(s.FieldId, s.SortOrder) { ShowHeader = s.ShowHeader, ShowFooter = s.ShowFooter });
        }

        /// <summary>The text an element shows in a field, as the table would show it.</summary>
        internal string CellText(Element e, ScheduleField f)
        {
            if (f.FieldType == ScheduleFieldType.Count) return "1";
            Element holder = f.FieldType == ScheduleFieldType.ElementType ? e.Document.GetElement(e.GetTypeId()) : e;
            // Project parameters are matched by name too: each element's copy carries its own id here.
            Parameter p = holder?.Parameters.FirstOrDefault(x => x.Id == f.ParameterId)
                ?? (f.ParameterId.Value >= 0 ? holder?.LookupParameter(f.Source.Name ?? "") : null);
            // Names and numbers the stand-in keeps as properties.
            if (p == null || !p.HasValue)
            {
                long id = f.ParameterId.Value;
                if (id == (long)BuiltInParameter.SHEET_NAME || id == (long)BuiltInParameter.ROOM_NAME) return holder?.Name ?? "";
                if (id == (long)BuiltInParameter.ROOM_NUMBER && holder is SpatialElement se) return se.Number;
                ElementType type = e.Document.GetElement(e.GetTypeId()) as ElementType;
                if (id == (long)BuiltInParameter.ELEM_TYPE_PARAM || id == (long)BuiltInParameter.SYMBOL_NAME_PARAM) return type?.Name ?? "";
                if (id == (long)BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM && type != null) return type.FamilyName + ": " + type.Name;
                if (id == (long)BuiltInParameter.ELEM_FAMILY_PARAM && type != null) return type.FamilyName;
                if (id == (long)BuiltInParameter.REBAR_ELEM_HOST_MARK && holder is Autodesk.Revit.DB.Structure.Rebar bar)
                    return e.Document.GetElement(bar.GetHostId())?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() ?? "";
            }
            if (p == null) return "";
            return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }

        /// <summary>Body rows: filtered, sorted by the sort/group fields; grouped by them when not itemized.</summary>
        internal List<List<string>> Rows()
        {
            var visible = _fields.Where(f => !f.IsHidden).ToList();
            var elems = Owner.RowElements()
                .Where(e => _filters.All(flt => { var f = GetField(flt.FieldId); return f == null || flt.Passes(CellText(e, f)); }))
                .ToList();
            IEnumerable<Element> sorted = elems;
            IOrderedEnumerable<Element> ordered = null;
            foreach (ScheduleSortGroupField s in _sorts)
            {
                ScheduleField f = GetField(s.FieldId);
                Func<Element, string> key = e => Key(CellText(e, f));
                ordered = ordered == null
                    ? (s.SortOrder == ScheduleSortOrder.Ascending ? elems.OrderBy(key, StringComparer.Ordinal) : elems.OrderByDescending(key, StringComparer.Ordinal))
                    : (s.SortOrder == ScheduleSortOrder.Ascending ? ordered.ThenBy(key, StringComparer.Ordinal) : ordered.ThenByDescending(key, StringComparer.Ordinal));
            }
            if (ordered != null) sorted = ordered;

            var rows = new List<List<string>>();
            if (IsItemized || _sorts.Count == 0)
            {
                foreach (Element e in sorted) rows.Add(visible.Select(f => CellText(e, f)).ToList());
                return rows;
            }
            foreach (var g in sorted.GroupBy(e => string.Join("\u0001", _sorts.Select(s => CellText(e, GetField(s.FieldId))))))
            {
                var members = g.ToList();
                rows.Add(visible.Select(f =>
                {
                    if (f.FieldType == ScheduleFieldType.Count) return members.Count.ToString(CultureInfo.CurrentCulture);
                    var texts = members.Select(e => CellText(e, f)).Distinct().ToList();
                    // A totals field shows the group's sum.
                    if (f.DisplayType == ScheduleFieldDisplayType.Totals && texts.Count > 1)
                        return members.Sum(e => double.TryParse(CellText(e, f), NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ? v : 0)
                                      .ToString("0.###", CultureInfo.CurrentCulture);
                    // With the Min, Max or MinMax display type, a group whose values differ shows
                    // a blank cell here, where Revit shows the smallest or largest value.
                    return texts.Count == 1 ? texts[0] : "";
                }).ToList());
            }
            return rows;
        }

        private static string Key(string text) =>
            System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\d+", m => m.Value.PadLeft(12, '0'));
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        public int NumberOfSections => 2;
        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.Header || sectionType == SectionType.Body ? new TableSectionData(_schedule, sectionType) : null;
        public TableSectionData GetSectionData(int section) => GetSectionData((SectionType)section);
    }

    public class TableSectionData
    {
        private readonly ViewSchedule _schedule;
        private readonly SectionType _type;
        private readonly List<List<string>> _cells;

        internal TableSectionData(ViewSchedule schedule, SectionType type)
        {
            _schedule = schedule; _type = type;
            _cells = schedule.Cells(type);
        }

        public int NumberOfRows => _cells.Count;
        public bool IsValidRowNumber(int rowNumber) => rowNumber >= 0 && rowNumber < _cells.Count;
        /// <summary>The table's cells are read again from the schedule.</summary>
        public void RefreshData() { _cells.Clear(); _cells.AddRange(_schedule.Cells(_type)); }
        public int NumberOfColumns => Math.Max(1, _schedule.Definition.GetFieldOrder().Count(id => !_schedule.Definition.GetField(id).IsHidden));
        public int FirstRowNumber => 0;
        public int LastRowNumber => _cells.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= _cells.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(row));
            var r = _cells[row];
            return column >= 0 && column < r.Count ? r[column] : "";
        }

        public void SetCellText(int row, int column, string text)
        {
            _schedule.CellOverrides[Tuple.Create(_type, row, column)] = text;
            while (_cells.Count <= row) _cells.Add(new List<string>());
            while (_cells[row].Count <= column) _cells[row].Add("");
            _cells[row][column] = text;
        }

        /// <summary>
        /// Widths and heights are fixed values, and both setters ignore what they are given; Revit
        /// stores the width or height that is set and returns it.
        /// </summary>
        public double GetColumnWidth(int column) => column >= 0 && column < NumberOfColumns ? 1.0 / 12 : 0;
        public void SetColumnWidth(int column, double width) { }
        public double GetRowHeight(int row) => 1.0 / 48;
        public void SetRowHeight(int row, double height) { }

        // Rows: the header takes added rows below its title; a key schedule's body row is a new key element.
        public bool CanInsertRow(int index) => index >= 0 && index <= _cells.Count && (_type == SectionType.Header || _schedule.Definition.IsKeySchedule);
        public void InsertRow(int index)
        {
            if (!CanInsertRow(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("A row cannot be inserted here.");
            if (_type == SectionType.Body) { _schedule.AddKeyElement(); return; }
            _schedule.ShiftRows(_type, index, 1);
            _schedule.ExtraHeaderRows++;
            _cells.Insert(index, new List<string>());
        }
        public bool CanRemoveRow(int row) => _type == SectionType.Header && row >= 0 && row < _cells.Count && _schedule.ExtraHeaderRows > 0;
        public void RemoveRow(int row)
        {
            if (!CanRemoveRow(row)) throw new Autodesk.Revit.Exceptions.ArgumentException("The row cannot be removed.");
            _schedule.ShiftRows(_type, row, -1);
            _schedule.ExtraHeaderRows--;
            _cells.RemoveAt(row);
        }

        // Columns follow the schedule's fields.
        public bool CanInsertColumn(int index) => false;
        public void InsertColumn(int index) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Columns follow the schedule's fields.");
        public bool CanRemoveColumn(int column) => false;
        public void RemoveColumn(int column) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("Columns follow the schedule's fields.");

        public TableMergedCell GetMergedCell(int row, int column) =>
            _schedule.Merges.FirstOrDefault(m => m.Item1 == _type && m.Item2.Holds(row, column))?.Item2 is TableMergedCell m
                ? new TableMergedCell(m.Top, m.Left, m.Bottom, m.Right) : new TableMergedCell(row, column, row, column);
        public void SetMergedCell(int row, int column, TableMergedCell mergedCell)
        {
            _schedule.Merges.RemoveAll(m => m.Item1 == _type && m.Item2.Holds(row, column));
            MergeCells(mergedCell);
        }
        public void MergeCells(TableMergedCell mergedCell)
        {
            _schedule.Merges.RemoveAll(m => m.Item1 == _type && m.Item2.Overlaps(mergedCell));
            if (mergedCell.Bottom > mergedCell.Top || mergedCell.Right > mergedCell.Left)
                _schedule.Merges.Add(Tuple.Create(_type, new TableMergedCell(mergedCell.Top, mergedCell.Left, mergedCell.Bottom, mergedCell.Right)));
        }

        public bool AllowOverrideCellStyle(int row, int column) => row >= 0 && row < _cells.Count;
        public TableCellStyle GetTableCellStyle(int row, int column) =>
            _schedule.CellStyles.TryGetValue(Tuple.Create(_type, row, column), out TableCellStyle st) ? st.Copy() : new TableCellStyle();
        public void SetCellStyle(int row, int column, TableCellStyle style) => _schedule.CellStyles[Tuple.Create(_type, row, column)] = style.Copy();
        public void SetCellStyle(TableCellStyle style)
        {
            for (int r = 0; r < _cells.Count; r++) for (int c = 0; c < NumberOfColumns; c++) SetCellStyle(r, c, style);
        }
    }

    /// <summary>A schedule (or a segment of a split one) placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance() { }
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; } = XYZ.Zero;
        public int SegmentIndex { get; private set; } = -1;
        public bool IsTitleblockRevisionSchedule => (Document?.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin) =>
            Create(document, viewSheetId, scheduleId, origin, -1);

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin, int segmentIndex)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet or the schedule is not valid.");
            return document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId, SegmentIndex = segmentIndex });
        }

        /// <summary>Stand-in size: columns of their grid width, rows a quarter inch each, hanging down from Point.</summary>
        internal override BoundingBoxXYZ ComputeBox(View view)
        {
            if (!(Document?.GetElement(ScheduleId) is ViewSchedule vs)) return null;
            double w = 0; for (int i = 0; i < vs.Definition.GetFieldCount(); i++) if (!vs.Definition.GetField(i).IsHidden) w += vs.Definition.GetField(i).GridColumnWidth;
            double h = (vs.Cells(SectionType.Header).Count + vs.Cells(SectionType.Body).Count) / 48.0;
            return new BoundingBoxXYZ { Min = new XYZ(Point.X, Point.Y - h, 0), Max = new XYZ(Point.X + w, Point.Y, 0) };
        }
    }
}
