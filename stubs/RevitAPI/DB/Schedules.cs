// Stand-in for Revit's API (Autodesk.Revit.DB schedules: ScheduleDefinition, ScheduleField, ScheduleFilter, TableSectionData,
// ScheduleSheetInstance): Revit is a host program and is not rebuilt here. A schedule's body lists the document's elements of
// its category that pass its filters, one row each (itemized), with each field's parameter text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other != null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public enum ScheduleFieldType { Instance = 0, ElementType = 1, Count = 2 }

    public class SchedulableField
    {
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        internal string Name { get; set; } = "";
        public string GetName(Document document) => Name;
    }

    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, SchedulableField source)
        {
            FieldId = id; ParameterId = source.ParameterId; FieldType = source.FieldType; _name = source.Name; ColumnHeading = source.Name;
        }
        private readonly string _name;
        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId { get; }
        public ScheduleFieldType FieldType { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public string GetName() => _name;
    }

    public enum ScheduleFilterType { Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6, NotContains = 7, BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11, HasValue = 12, HasNoValue = 13 }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) { FieldId = fieldId; FilterType = filterType; Value = value ?? ""; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public string Value { get; set; }
        public bool IsStringValue => true;
        public string GetStringValue() => Value;

        internal bool Passes(string text)
        {
            text = text ?? "";
            switch (FilterType)
            {
                case ScheduleFilterType.Equal: return text == Value;
                case ScheduleFilterType.NotEqual: return text != Value;
                case ScheduleFilterType.Contains: return text.Contains(Value);
                case ScheduleFilterType.NotContains: return !text.Contains(Value);
                case ScheduleFilterType.BeginsWith: return text.StartsWith(Value, StringComparison.Ordinal);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(Value, StringComparison.Ordinal);
                case ScheduleFilterType.EndsWith: return text.EndsWith(Value, StringComparison.Ordinal);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(Value, StringComparison.Ordinal);
                case ScheduleFilterType.HasValue: return text.Length > 0;
                case ScheduleFilterType.HasNoValue: return text.Length == 0;
                default: return true;
            }
        }
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; set; }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sort = new List<ScheduleSortGroupField>();
        private int _nextField;

        internal ScheduleDefinition(ViewSchedule schedule) { _schedule = schedule; }

        public ElementId CategoryId => _schedule.CategoryId;
        public bool IsKeySchedule { get; internal set; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (schedulableField == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("schedulableField");
            var f = new ScheduleField(new ScheduleFieldId(_nextField++), schedulableField);
            _fields.Add(f);
            return f;
        }
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) =>
            AddField(GetSchedulableFields().FirstOrDefault(s => s.FieldType == fieldType && s.ParameterId == parameterId) ?? new SchedulableField(fieldType, parameterId));

        /// <summary>The parameters of the category's elements in the document, one field each.</summary>
        public IList<SchedulableField> GetSchedulableFields() =>
            _schedule.Rows().SelectMany(e => e.GetOrderedParameters()).GroupBy(p => p.Id)
                .Select(g => new SchedulableField(ScheduleFieldType.Instance, g.Key) { Name = g.First().Definition.Name }).ToList();

        public int GetFilterCount() => _filters.Count;
        public ScheduleFilter GetFilter(int index) => _filters[index];
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);
        public void RemoveFilter(int index) => _filters.RemoveAt(index);
        public void ClearFilters() => _filters.Clear();

        public int GetSortGroupFieldCount() => _sort.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _sort[index];
        public void AddSortGroupField(ScheduleSortGroupField field) => _sort.Add(field);

        internal string Text(Element e, ScheduleField f)
        {
            Parameter p = e.GetOrderedParameters().FirstOrDefault(x => x.Id == f.ParameterId)
                          ?? (f.ParameterId.Value < 0 ? e.get_Parameter((BuiltInParameter)f.ParameterId.Value) : null);
            if (p == null || !p.HasValue) return "";
            return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }

        internal bool Passes(Element e) => _filters.All(flt => GetField(flt.FieldId) is ScheduleField f ? flt.Passes(Text(e, f)) : true);
    }

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        public int NumberOfSections => 2;
        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData(_schedule, sectionType);
    }

    /// <summary>The body: a heading row, then one row per scheduled element; one column per shown field.</summary>
    public class TableSectionData
    {
        private readonly List<string[]> _rows = new List<string[]>();

        internal TableSectionData(ViewSchedule schedule, SectionType type)
        {
            if (type != SectionType.Body) return;
            var def = schedule.Definition;
            var shown = Enumerable.Range(0, def.GetFieldCount()).Select(def.GetField).Where(f => !f.IsHidden).ToList();
            _rows.Add(shown.Select(f => f.ColumnHeading ?? "").ToArray());
            foreach (Element e in schedule.Rows().Where(def.Passes))
                _rows.Add(shown.Select(f => def.Text(e, f)).ToArray());
        }

        public int FirstRowNumber => 0;
        public int LastRowNumber => _rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => _rows.Count == 0 ? -1 : _rows[0].Length - 1;
        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => LastColumnNumber + 1;
        public string GetCellText(int row, int column) => row >= 0 && row < _rows.Count && column >= 0 && column < _rows[row].Length ? _rows[row][column] : "";
    }

    /// <summary>A schedule placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance() { }
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; } = XYZ.Zero;
        public bool IsTitleblockRevisionSchedule => (Document?.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule)) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            return document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId,
                Name = document.GetElement(scheduleId).Name });
        }
    }
}
