using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelraRel._08_CDE.Services
{
    /// <summary>СОДга юбориладиган JSON объектини кетма-кет йиғувчи: Str/Int/Num/Bool/ObjArray, ToString — матн.</summary>
    public sealed class CdeJson
    {
        private readonly List<string> _fields = new List<string>();

        public CdeJson Str(string name, string value) => Add(name, value == null ? "null" : Quote(value));
        public CdeJson Int(string name, long value) => Add(name, value.ToString(CultureInfo.InvariantCulture));
        public CdeJson Num(string name, double value) =>
            Add(name, double.IsNaN(value) || double.IsInfinity(value) ? "null" : value.ToString("R", CultureInfo.InvariantCulture));
        public CdeJson Bool(string name, bool value) => Add(name, value ? "true" : "false");
        public CdeJson ObjArray(string name, IEnumerable<CdeJson> items) =>
            Add(name, "[" + string.Join(",", (items ?? Enumerable.Empty<CdeJson>()).Select(x => x.ToString())) + "]");
        public CdeJson StrArray(string name, IEnumerable<string> items) =>
            Add(name, "[" + string.Join(",", (items ?? Enumerable.Empty<string>()).Select(Quote)) + "]");

        public override string ToString() => "{" + string.Join(",", _fields) + "}";

        private CdeJson Add(string name, string raw)
        {
            _fields.Add(Quote(name) + ":" + raw);
            return this;
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
