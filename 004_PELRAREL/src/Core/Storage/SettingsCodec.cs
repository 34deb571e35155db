/*
 * Turns a settings object into newline-separated "path=value" text and writes it back onto a
 * target by reflection. Members exposes public readable non-indexer properties and public
 * non-readonly fields as get/set pairs. Write emits writable members, descending into plain nested
 * classes with dotted paths. Element types are stored by name with "@", ElementIds as
 * "#Class|Name", and simple values with the invariant culture. Read walks each path, creating
 * empty intermediate objects, resolves names against the document, silently skips lines it cannot
 * apply, and returns the names of rebar bar types it could not find.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace PelraRel.Core.Storage
{
    public static class SettingsCodec
    {
        private static IEnumerable<Member> Members(Type t)
        {
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Write-only properties and indexers are skipped because they cannot be read
                // without arguments.
                if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
                PropertyInfo pp = p;
                yield return new Member
                {
                    Name = p.Name, Type = p.PropertyType, CanWrite = p.CanWrite,
                    Get = o => pp.GetValue(o, null),
                    Set = (o, v) => pp.SetValue(o, v, null),
                };
            }
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Readonly and const fields are skipped since Read could never set them.
                if (f.IsInitOnly || f.IsLiteral) continue;
                FieldInfo ff = f;
                yield return new Member
                {
                    Name = f.Name, Type = f.FieldType, CanWrite = true,
                    Get = o => ff.GetValue(o),
                    Set = (o, v) => ff.SetValue(o, v),
                };
            }
        }

        private static Member Find(Type t, string name)
        {
            // Members is re-enumerated on every lookup; properties come before fields, and the
            // first name match wins.
            foreach (Member m in Members(t)) if (m.Name == name) return m;
            return null;
        }

        public static string Write(object settings, Document doc = null)
        {
            StringBuilder sb = new StringBuilder();
            WriteObject(sb, "", settings, 0, doc);
            return sb.ToString();
        }

        private static void WriteObject(StringBuilder sb, string prefix, object obj, int depth, Document doc)
        {
            // The top object is depth 0 and nested objects are written down to depth 4. Deeper
            // objects and null nested objects produce no lines.
            if (obj == null || depth > 4) return;
            foreach (Member m in Members(obj.GetType()))
            {
                // Members without a setter are never written, so every written path is one Read
                // can assign.
                if (!m.CanWrite) continue;
                object v;
                // A member whose getter throws is left out of the text.
                try { v = m.Get(obj); } catch { continue; }
                string key = prefix + m.Name;
                Type vt = m.Type;
                if (typeof(ElementType).IsAssignableFrom(vt))
                {
                    ElementType et = v as ElementType;
                    // A bar type named D12 on member Bar writes "Bar=@D12". A null or deleted type
                    // writes "Bar=@", which Read ignores.
                    sb.Append(key).Append("=@").Append(et != null && et.IsValidObject ? Escape(et.Name) : "").Append('\n');
                }
                else if (vt == typeof(ElementId))
                {
                    // элемент проекта другой категории — по классу + имени
                    if (doc != null)
                    {
                        Element el = null;
                        // Without a document, ElementId members write nothing at all.
                        try { ElementId id = v as ElementId; if (id != null && id != ElementId.InvalidElementId) el = doc.GetElement(id); } catch { }
                        // An id resolving to a Material named M1 writes "#Material|M1". An invalid
                        // id writes "#", which Read skips because there is no '|'.
                        sb.Append(key).Append("=#").Append(el != null ? Escape(el.GetType().Name + "|" + el.Name) : "").Append('\n');
                    }
                }
                else if (IsSimple(vt))
                {
                    // A null simple value becomes an empty string, which Read turns back into null
                    // for Nullable members.
                    sb.Append(key).Append('=').Append(Escape(Convert.ToString(v, Inv) ?? "")).Append('\n');
                }
                else if (vt.IsClass && !typeof(IEnumerable).IsAssignableFrom(vt)
                    && !typeof(Element).IsAssignableFrom(vt) && !typeof(APIObject).IsAssignableFrom(vt)
                    && !vt.IsSubclassOf(typeof(Delegate)))
                {
                    WriteObject(sb, key + ".", v, depth + 1, doc);
                }
            }
        }

        public static List<string> Read(object target, string data, Document doc)
        {
            List<string> missing = new List<string>();
            // A null target or empty data returns an empty list and changes nothing.
            if (target == null || string.IsNullOrEmpty(data)) return missing;
            // имя элемента проекта -> элемент; строится один раз на тип
            Dictionary<Type, Dictionary<string, Element>> byType = new Dictionary<Type, Dictionary<string, Element>>();
            Func<Type, Dictionary<string, Element>> getByName = ty =>
            {
                Dictionary<string, Element> d;
                if (!byType.TryGetValue(ty, out d))
                {
                    try
                    {
                        // The cache for each type maps name to the first element with that name,
                        // so duplicate names resolve to one element. If collecting throws, the
                        // type maps to an empty dictionary and lookups just miss.
                        d = new FilteredElementCollector(doc).OfClass(ty).ToElements()
                            .Where(e => ty.IsInstanceOfType(e)).GroupBy(e => e.Name)
                            .ToDictionary(g => g.Key, g => g.First());
                    }
                    catch { d = new Dictionary<string, Element>(); }
                    byType[ty] = d;
                }
                return d;
            };
            // любой класс элемента RevitAPI по имени
            Type[] apiTypes;
            try { apiTypes = typeof(Element).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { apiTypes = e.Types.Where(x => x != null).ToArray(); }
            // Only the short class name is matched, taking the first Element-derived type with
            // that name.
            Func<string, Type> clsOf = n => apiTypes.FirstOrDefault(x => x.Name == n && typeof(Element).IsAssignableFrom(x));
            string[] lines = data.Split('\n');
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or starting with it are skipped, which includes the empty
                // piece after the final newline.
                if (eq <= 0) continue;
                string path = line.Substring(0, eq);
                // The value is everything after the first '=', so values that contain '=' survive
                // intact.
                string raw = line.Substring(eq + 1);
                object cur = target;
                Member last = null;
                string[] parts = path.Split('.');
                for (int i = 0; i < parts.Length && cur != null; i++)
                {
                    last = Find(cur.GetType(), parts[i]);
                    if (last == null) break;
                    if (i < parts.Length - 1)
                    {
                        object next = null;
                        try { next = last.Get(cur); } catch { }
                        // A null intermediate that is writable is replaced by a new instance from
                        // its parameterless constructor. If that fails, cur becomes null and the
                        // path stops.
                        if (next == null && last.CanWrite)
                        {
                            try { next = Activator.CreateInstance(last.Type); last.Set(cur, next); } catch { next = null; }
                        }
                        cur = next;
                        // Clearing last means a path that breaks mid-way ends with last null and
                        // the line is skipped; only the final segment leaves last set.
                        last = null;
                    }
                }
                if (last == null || cur == null || !last.CanWrite) continue;
                try
                {
                    Type lt = last.Type;
                    if (typeof(ElementType).IsAssignableFrom(lt))
                    {
                        string name = Unescape(raw.StartsWith("@") ? raw.Substring(1) : raw);
                        // An empty name leaves the member's current value untouched.
                        if (name.Length == 0) continue;
                        Element found;
                        if (getByName(lt).TryGetValue(name, out found)) last.Set(cur, found);
                        else if (typeof(Autodesk.Revit.DB.Structure.RebarBarType).IsAssignableFrom(lt)) missing.Add(name);
                        continue;
                    }
                    if (lt == typeof(ElementId))
                    {
                        // "Класс|Имя": элемент проекта другой категории
                        string s = Unescape(raw.StartsWith("#") ? raw.Substring(1) : raw);
                        int ix = s.IndexOf('|');
                        // There must be at least one character before '|', otherwise the line is
                        // ignored.
                        if (ix <= 0) continue;
                        string cat = s.Substring(0, ix), nm = s.Substring(ix + 1);
                        Type clsTy = clsOf(cat);
                        Element found;
                        if (clsTy != null && getByName(clsTy).TryGetValue(nm, out found)) last.Set(cur, found.Id);
                        else if (cat == "RebarBarType") missing.Add(nm);
                        continue;
                    }
                    // A final segment that is a nested class or any other non-simple type is
                    // ignored.
                    if (!IsSimple(lt)) continue;
                    last.Set(cur, Parse(Unescape(raw), lt));
                }
                catch { }
            }
            // Distinct is needed because several lines can name the same missing bar type.
            return missing.Distinct().ToList();
        }

        private static bool IsSimple(Type t)
        {
            // Nullable types are judged by their underlying type, so int? counts as simple.
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        }

        private static object Parse(string s, Type t)
        {
            Type nu = Nullable.GetUnderlyingType(t);
            if (nu != null)
            {
                // For a Nullable member an empty value gives null; for a plain int the empty
                // string makes ChangeType throw, and Read skips the line.
                if (s.Length == 0) return null;
                t = nu;
            }
            if (t == typeof(string)) return s;
            // Enum names are matched case-insensitively.
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, Inv);
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Backslashes are doubled, newlines become "\n" and carriage returns are dropped, so every
        /// value stays on one line. For example, "a\b" becomes "a\\b".
        /// </summary>
        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash followed by n becomes a newline, and a backslash followed by any
                // other character yields that character. A lone trailing backslash is kept as is.
                if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 'n' ? '\n' : c); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A uniform get/set wrapper so properties and fields are handled the same way by Write,
        /// Read and Find.
        /// </summary>
        private sealed class Member
        {
            public string Name;
            public Type Type;
            public bool CanWrite;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }
    }
}
