// Stand-in for Revit's API (Document.Load: the stand-in's model file): Revit is a host program and is not rebuilt here.
// A model is a plain JSON list of elements, read with a small reader so the stand-in needs no package on net48:
// [ { "class": "Level", "id": 311, "name": "Level 1", "Elevation": 0.0 },
//   { "class": "WallType", "id": 400, "name": "Generic 200", "Width": 0.656 },
//   { "class": "Wall", "id": 1001, "type": 400, "level": 311, "curve": [[0,0,0],[20,0,0]],
//     "parameters": { "Mark": "W1", "WALL_USER_HEIGHT_PARAM": 10.0 } } ]
// or an object { "title": "...", "activeView": <id>, "elements": [ ... ] }.
// Keys: class (a class of this stand-in), id, uniqueId, name, category (a BuiltInCategory name), type, level, ownerView
// (ids), point [x,y,z] with rotation, curve [[start],[end]] or [[start],[end],[point on arc]], bbox [[min],[max]],
// parameters { name: value } (a BuiltInParameter name or a plain name; 1 is an integer, 1.0 a double, "t" text,
// {"id": n} an element id); any other key sets the public property of that name (an element property by id).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "class", "id", "uniqueId", "name", "category", "type", "level", "ownerView", "point", "rotation", "curve", "bbox", "parameters" };

        /// <summary>
        /// Revit's Document has no static Load, since Revit opens a model through
        /// Application.OpenDocumentFile. Here the document is built from the JSON file instead, and
        /// every element is added before any property or parameter is set.
        /// </summary>
        public static Document Load(string jsonPath)
        {
            object root = Json.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
            var top = root as Dictionary<string, object>;
            var list = (top != null ? top.TryGet("elements") : root) as List<object>
                ?? throw new InvalidDataException(jsonPath + ": a model is a JSON list of elements.");
            var doc = new Document(top?.TryGet("title") as string ?? Path.GetFileNameWithoutExtension(jsonPath)) { PathName = Path.GetFullPath(jsonPath) };

            var made = new List<KeyValuePair<Element, Dictionary<string, object>>>();
            foreach (Dictionary<string, object> item in list.OfType<Dictionary<string, object>>())
            {
                string cls = item.TryGet("class") as string ?? "Element";
                Type type = ClassOf(cls) ?? throw new InvalidDataException(jsonPath + ": no stand-in class " + cls + ".");
                var e = (Element)Activator.CreateInstance(type);
                if (item.TryGet("uniqueId") is string uid) e.UniqueId = uid;
                if (item.TryGet("name") is string name) e.Name = name;
                if (item.TryGet("category") is string cat)
                    e.Category = doc.Settings.Categories.get_Item((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), cat));
                if (item.TryGet("type") != null) e.InitTypeId(IdOf(item["type"]));
                if (item.TryGet("level") != null) e.LevelId = IdOf(item["level"]);
                if (item.TryGet("ownerView") != null) e.OwnerViewId = IdOf(item["ownerView"]);
                if (item.TryGet("point") is List<object> pt) e.Location = new LocationPoint(Xyz(pt), Num(item.TryGet("rotation")));
                if (item.TryGet("curve") is List<object> cv)
                {
                    Curve c = cv.Count >= 3 ? (Curve)Arc.Create(Xyz(cv[0]), Xyz(cv[1]), Xyz(cv[2])) : Line.CreateBound(Xyz(cv[0]), Xyz(cv[1]));
                    if (e is Grid g) g.Curve = c;
                    else if (e is CurveElement ce) ce.GeometryCurve = c;
                    else e.Location = new LocationCurve(c);
                }
                if (item.TryGet("bbox") is List<object> bb) e.BoundingBox = new BoundingBoxXYZ { Min = Xyz(bb[0]), Max = Xyz(bb[1]) };
                long? id = item.TryGet("id") == null ? (long?)null : Convert.ToInt64(item["id"], CultureInfo.InvariantCulture);
                doc.AddElement(e, id);
                made.Add(new KeyValuePair<Element, Dictionary<string, object>>(e, item));
            }

            // Properties and parameters come second, so they may name any element of the file.
            foreach (var kv in made)
            {
                Element e = kv.Key;
                foreach (var prop in kv.Value.Where(p => !Reserved.Contains(p.Key)))
                    SetProperty(doc, e, prop.Key, prop.Value);
                if (kv.Value.TryGet("parameters") is Dictionary<string, object> pars)
                    foreach (var p in pars)
                    {
                        object v = ValueOf(p.Value);
                        // A key that names a BuiltInParameter goes to get_Parameter, which in this
                        // stub adds the parameter when it is missing, so any built-in name can be
                        // set on any class of element.
                        Parameter par = Enum.TryParse(p.Key, out BuiltInParameter bip) ? e.get_Parameter(bip)
                            : e.AddParameter(p.Key, v is double ? StorageType.Double : v is int ? StorageType.Integer : v is ElementId ? StorageType.ElementId : StorageType.String);
                        par.Init(v);
                    }
            }

            if (top?.TryGet("activeView") != null) doc.ActiveView = doc.GetElement(IdOf(top["activeView"])) as View;
            if (doc.ActiveView == null) doc.ActiveView = doc.Elements.OfType<View>().FirstOrDefault(v => !v.IsTemplate && !(v is ViewSchedule));
            doc.ClearChanges();
            doc.IsModified = false;
            return doc;
        }

        private static Type ClassOf(string name)
        {
            Assembly asm = typeof(Document).Assembly;
            return asm.GetTypes().FirstOrDefault(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract
                && (t.FullName == name || (t.Name == name && t.Namespace != null && t.Namespace.StartsWith("Autodesk.Revit.DB", StringComparison.Ordinal))));
        }

        private static void SetProperty(Document doc, Element e, string key, object value)
        {
            PropertyInfo p = e.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase) && x.CanWrite && x.GetIndexParameters().Length == 0);
            if (p == null) throw new InvalidDataException("A " + e.GetType().Name + " has no property " + key + ".");
            Type t = p.PropertyType;
            object v;
            if (typeof(Element).IsAssignableFrom(t)) v = doc.GetElement(IdOf(value));
            else if (t == typeof(ElementId)) v = IdOf(value);
            else if (t == typeof(XYZ)) v = Xyz(value);
            else if (t.IsEnum) v = Enum.Parse(t, Convert.ToString(value, CultureInfo.InvariantCulture));
            else v = Convert.ChangeType(value is JsonNumber n ? (object)n.Double : value, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
            p.SetValue(e, v, null);
        }

        private static object ValueOf(object v)
        {
            if (v is JsonNumber n) return n.IsInteger ? (object)(int)n.Double : n.Double;
            if (v is Dictionary<string, object> d && d.ContainsKey("id")) return IdOf(d["id"]);
            if (v is bool b) return b ? 1 : 0;
            return v as string ?? "";
        }

        private static ElementId IdOf(object v) =>
            v is Dictionary<string, object> d ? IdOf(d.TryGet("id")) : v == null ? ElementId.InvalidElementId : new ElementId((long)Num(v));

        private static double Num(object v) => v is JsonNumber n ? n.Double : v == null ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

        private static XYZ Xyz(object v)
        {
            var l = (List<object>)v;
            return new XYZ(Num(l[0]), Num(l[1]), l.Count > 2 ? Num(l[2]) : 0.0);
        }
    }

    /// <summary>A JSON number, knowing whether it was written as an integer.</summary>
    internal sealed class JsonNumber : IConvertible
    {
        public JsonNumber(double d, bool isInteger) { Double = d; IsInteger = isInteger; }
        public double Double { get; }
        public bool IsInteger { get; }
        TypeCode IConvertible.GetTypeCode() => TypeCode.Double;
        bool IConvertible.ToBoolean(IFormatProvider p) => Double != 0;
        byte IConvertible.ToByte(IFormatProvider p) => (byte)Double;
        char IConvertible.ToChar(IFormatProvider p) => (char)Double;
        DateTime IConvertible.ToDateTime(IFormatProvider p) => throw new InvalidCastException();
        decimal IConvertible.ToDecimal(IFormatProvider p) => (decimal)Double;
        double IConvertible.ToDouble(IFormatProvider p) => Double;
        short IConvertible.ToInt16(IFormatProvider p) => (short)Double;
        int IConvertible.ToInt32(IFormatProvider p) => (int)Double;
        long IConvertible.ToInt64(IFormatProvider p) => (long)Double;
        sbyte IConvertible.ToSByte(IFormatProvider p) => (sbyte)Double;
        float IConvertible.ToSingle(IFormatProvider p) => (float)Double;
        string IConvertible.ToString(IFormatProvider p) => Double.ToString(p);
        object IConvertible.ToType(Type t, IFormatProvider p) => Convert.ChangeType(Double, t, p);
        ushort IConvertible.ToUInt16(IFormatProvider p) => (ushort)Double;
        uint IConvertible.ToUInt32(IFormatProvider p) => (uint)Double;
        ulong IConvertible.ToUInt64(IFormatProvider p) => (ulong)Double;
    }

    /// <summary>A small JSON reader: objects, lists, strings, numbers, true/false/null.</summary>
    internal static class Json
    {
        public static object TryGet(this Dictionary<string, object> d, string key) =>
            d.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            if (i != text.Length) throw Error(i, "text after the value");
            return v;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Error(i, "a value");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    string k = Str(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    d[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Skip(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return Str(s, ref i);
            if (s.Substring(i).StartsWith("true", StringComparison.Ordinal)) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false", StringComparison.Ordinal)) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null", StringComparison.Ordinal)) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(start, i - start);
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv)) throw Error(start, "a number");
            return new JsonNumber(dv, num.IndexOfAny(new[] { '.', 'e', 'E' }) < 0);
        }

        private static string Str(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }

        private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw Error(i, "'" + c + "'");
            i++;
        }

        private static Exception Error(int at, string wanted) => new InvalidDataException("JSON: " + wanted + " expected at " + at + ".");
    }
}
