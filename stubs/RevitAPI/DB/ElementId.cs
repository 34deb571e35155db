// Stand-in for Revit's API (Autodesk.Revit.DB.ElementId): Revit is a host program and is not rebuilt here.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public long Value { get; }
        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => ReferenceEquals(other, null) ? 1 : Value.CompareTo(other.Value);
        public int Compare(ElementId other) => CompareTo(other);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
        public static bool operator <=(ElementId a, ElementId b) => a.CompareTo(b) <= 0;
        public static bool operator >=(ElementId a, ElementId b) => a.CompareTo(b) >= 0;
    }
}
