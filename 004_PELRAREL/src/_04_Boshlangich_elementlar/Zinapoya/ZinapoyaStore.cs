/*
 * Keeps a built stair's model, plus the sketch and settings used to build it, in one
 * ExtensibleStorage string field on the element. The text is line-based, with '|' between fields
 * and a leading tag on each line. The model uses "v1", "B", "F" and "L"; the recipe uses "S", "T",
 * "R" and "BB". Save writes only model lines and replaces the whole record. SaveRecipe rereads the
 * record, drops old recipe lines, keeps the rest and appends new ones. So a Save after SaveRecipe
 * erases the recipe. Load and LoadRecipe parse the same text, each ignoring tags it does not
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace PelraRel._04_Boshlangich_elementlar.Zinapoya
{
    /// <summary>
    /// Построенная лестница хранится прямо в DirectShape (ExtensibleStorage).
    /// Один ключ = вся модель.
    /// </summary>
    public static class ZinapoyaStore
    {
        /// <summary>
        /// The fixed GUID locates the record. Changing it would hide every stair already stored.
        /// </summary>
        static readonly Guid SchemaGuid =
            new Guid("6C1B7E2A-5D3F-4E8B-9A41-2F7C0D9B3A15");
        const string FieldName = "Data";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// IsZinapoya recognizes stair shapes only by a DirectShape ApplicationId equal to this
        /// string.
        /// </summary>
        public const string AppId = "PelraRel.Zinapoya";

        static Schema GetSchema()
        {
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("PelraRelZinapoya");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(FieldName, typeof(string));
            return b.Finish();
        }

        /// <summary>
        /// Checks only the element kind and tag, not whether data is stored; HasData does that.
        /// </summary>
        public static bool IsZinapoya(Element e)
        {
            return e is DirectShape ds && ds.ApplicationId == AppId;
        }

        public static void Save(Element e, ZinapoyaModel m)
        {
            try
            {
                // There is no null check. A null element or model throws inside the try and is
                // silently ignored. The new entity holds only the serialized model, so any recipe
                // lines already stored are dropped.
                Entity ent = new Entity(GetSchema());
                ent.Set(FieldName, Serialize(m));
                e.SetEntity(ent);
            }
            catch { }
        }

        public static ZinapoyaModel Load(Element e)
        {
            try
            {
                Schema s = Schema.Lookup(SchemaGuid);
                if (s == null) return null;
                Entity ent = e.GetEntity(s);
                if (ent == null || !ent.IsValid()) return null;
                string data = ent.Get<string>(FieldName);
                // Deserialize itself returns null when the text has no "F" line.
                return string.IsNullOrEmpty(data) ? null : Deserialize(data);
            }
            catch { return null; }
        }

        // ---------- исходные данные и настройки ДЛЯ ПЕРЕСТРОЙКИ ----------
        // Эскиз и настройки последней постройки хранятся в той же записи,
        // рядом со строками модели.

        /// <summary>Есть ли в объекте сохранённые данные.</summary>
        public static bool HasData(Element e)
        {
            // True as soon as any text is stored, even if it holds only recipe lines or only model
            // lines.
            return !string.IsNullOrEmpty(ReadRaw(e));
        }

        /// <summary>
        /// Сырое содержимое записи из нашей схемы; при любой ошибке — null.
        /// </summary>
        static string ReadRaw(Element e)
        {
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null || e == null) return null;             // нет схемы / элемента — данных нет
                Entity entity = e.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;     // записи нет
                return entity.Get<string>(FieldName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Сохранить эскиз последней постройки.</summary>
        public static void SaveRecipe(Element e, ZinapoyaRecipe r)
        {
            try
            {
                // The existing text is read first so the model lines written by Save survive this
                // call.
                string old = ReadRaw(e);
                if (old == null) old = string.Empty;

                StringBuilder sb = new StringBuilder();
                // старую строку эскиза убираем
                foreach (string line in old.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                    if (!IsRecipeLine(line)) sb.AppendLine(line);

                // Settings are stored as Base64 of their UTF-8 bytes, so '|' or line breaks in
                // them cannot break the line format.
                sb.AppendLine("S|" + System.Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(r.SettingsText ?? string.Empty)));
                // Written only when both points exist. Only X and Y are stored, so Z is 0 after
                // loading.
                if (r.P1 != null && r.P2 != null)
                    sb.AppendLine("T|" + D(r.P1.X) + "|" + D(r.P1.Y) + "|" + D(r.P2.X) + "|" + D(r.P2.Y));
                // One "R" line per run: start X/Y, direction X/Y, then the riser count.
                foreach (var rn in r.Runs)
                    sb.AppendLine("R|" + D(rn.Start.X) + "|" + D(rn.Start.Y) + "|" +
                                  D(rn.Dir.X) + "|" + D(rn.Dir.Y) + "|" + rn.Risers.ToString(Inv));
                // The box is written only when it has exactly four values.
                if (r.Box != null && r.Box.Length == 4)
                    sb.AppendLine("BB|" + string.Join("|", r.Box.Select(D)));

                Entity ent = new Entity(GetSchema());
                ent.Set(FieldName, sb.ToString());
                e.SetEntity(ent);
            }
            catch { }
        }

        /// <summary>Загрузить эскиз последней постройки.</summary>
        public static ZinapoyaRecipe LoadRecipe(Element e)
        {
            // This stays outside the try because ReadRaw already turns every error into null.
            string raw = ReadRaw(e);
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                ZinapoyaRecipe r = new ZinapoyaRecipe();
                bool hasSettings = false;
                foreach (string line in raw.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = line.Split('|');
                    // Model tags fall through the switch untouched. A line with too few fields or
                    // bad numbers throws, and the whole recipe becomes null.
                    switch (p[0])
                    {
                        case "S":
                            r.SettingsText = System.Text.Encoding.UTF8.GetString(
                                System.Convert.FromBase64String(p[1]));
                            hasSettings = true;
                            break;
                        case "T":
                            r.P1 = new XYZ(P(p[1]), P(p[2]), 0);
                            r.P2 = new XYZ(P(p[3]), P(p[4]), 0);
                            break;
                        case "R":
                            r.Runs.Add(new ZinapoyaGeometry.Run
                            {
                                Start = new XYZ(P(p[1]), P(p[2]), 0),
                                Dir = new XYZ(P(p[3]), P(p[4]), 0),
                                Risers = int.Parse(p[5], Inv),
                            });
                            break;
                        case "BB":
                            r.Box = new[] { P(p[1]), P(p[2]), P(p[3]), P(p[4]) };
                            break;
                    }
                }
                // Needs an "S" line plus either a "T" line or at least one "R" line; a record with
                // only "BB" gives null.
                return hasSettings && r.HasInput ? r : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each prefix includes the '|', so the model's "B|" line is not mistaken for "BB|" and is
        /// kept by SaveRecipe.
        /// </summary>
        static bool IsRecipeLine(string line)
        {
            return line.StartsWith("S|", StringComparison.Ordinal) ||
                   line.StartsWith("T|", StringComparison.Ordinal) ||
                   line.StartsWith("R|", StringComparison.Ordinal) ||
                   line.StartsWith("BB|", StringComparison.Ordinal);
        }

        /// <summary>
        /// D and P are the round-trip pair for every number. P throws on bad text, which each
        /// caller's try turns into null.
        /// </summary>
        static string D(double v) { return v.ToString("R", Inv); }
        static double P(string s) { return double.Parse(s, Inv); }

        // ---------------- сериализация ----------------

        static string Serialize(ZinapoyaModel m)
        {
            StringBuilder sb = new StringBuilder();
            // The "v1" header is written first; Deserialize has no case for it and passes over it.
            sb.AppendLine("v1");
            // '|' in the label becomes '/' because '|' separates fields.
            sb.AppendLine(string.Join("|", new[] { "B",
                D(m.BaseZ), D(m.TopZ), D(m.WaistThickness),
                (m.Label ?? string.Empty).Replace("|", "/") }));
            // Field order for an "F" line: start X/Y/Z, run X/Y, width, tread, C, M, then the
            // risers joined by ';' in field 10, e.g. risers 0.15 and 0.3 become "0.15;0.3".
            foreach (var f in m.Flights)
                sb.AppendLine(string.Join("|", new[] { "F",
                    D(f.Start.X), D(f.Start.Y), D(f.Start.Z),
                    D(f.Run.X), D(f.Run.Y),
                    D(f.Width), D(f.Tread), D(f.C), D(f.M),
                    string.Join(";", f.Risers.Select(D)) }));
            // Field order for an "L" line: origin X/Y/Z, the two plan axes X/Y, the two sizes,
            // thickness, then the floor flag "1" or "0".
            foreach (var l in m.Landings)
                sb.AppendLine(string.Join("|", new[] { "L",
                    D(l.Origin.X), D(l.Origin.Y), D(l.Origin.Z),
                    D(l.DirX.X), D(l.DirX.Y),
                    D(l.DirY.X), D(l.DirY.Y),
                    D(l.SizeX), D(l.SizeY), D(l.Thickness),
                    l.IsFloor ? "1" : "0" }));
            return sb.ToString();
        }

        /// <summary>
        /// Items are rebuilt in line order, and flights and landings are numbered from 1 in that
        /// order.
        /// </summary>
        static ZinapoyaModel Deserialize(string data)
        {
            ZinapoyaModel m = new ZinapoyaModel();
            foreach (string line in data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('|');
                switch (p[0])
                {
                    case "B":
                        m.BaseZ = P(p[1]);
                        m.TopZ = P(p[2]);
                        m.WaistThickness = P(p[3]);
                        m.Label = p.Length > 4 ? p[4] : string.Empty;
                        break;
                    case "F":
                        // The run is stored flat, and Left is recomputed from it by LeftOf rather
                        // than stored.
                        XYZ run = new XYZ(P(p[4]), P(p[5]), 0);
                        ZinapoyaFlight f = new ZinapoyaFlight
                        {
                            Index = m.Flights.Count + 1,
                            Start = new XYZ(P(p[1]), P(p[2]), P(p[3])),
                            Run = run,
                            Left = ZinapoyaGeometry.LeftOf(run),
                            Width = P(p[6]),
                            Tread = P(p[7]),
                            C = P(p[8]),
                            M = P(p[9]),
                            Risers = p[10].Split(';').Select(P).ToList(),
                        };
                        m.Flights.Add(f);
                        // The flight's risers are also appended to the model's combined Risers
                        // list, flight by flight.
                        m.Risers.AddRange(f.Risers);
                        break;
                    case "L":
                        ZinapoyaLanding l = new ZinapoyaLanding
                        {
                            Index = m.Landings.Count + 1,
                            Origin = new XYZ(P(p[1]), P(p[2]), P(p[3])),
                            DirX = new XYZ(P(p[4]), P(p[5]), 0),
                            DirY = new XYZ(P(p[6]), P(p[7]), 0),
                            SizeX = P(p[8]),
                            SizeY = P(p[9]),
                            Thickness = P(p[10]),
                            IsFloor = p.Length > 11 && p[11] == "1",
                        };
                        m.Landings.Add(l);
                        break;
                }
            }
            // A model with no flights is treated as absent. Otherwise FinishSlabs completes it
            // before it is returned.
            if (m.Flights.Count == 0) return null;
            ZinapoyaGeometry.FinishSlabs(m);
            return m;
        }
    }

    /// <summary>Эскиз и настройки последней постройки.</summary>
    public sealed class ZinapoyaRecipe
    {
        public string SettingsText;
        public XYZ P1;
        public XYZ P2;
        public double[] Box;
        public List<ZinapoyaGeometry.Run> Runs = new List<ZinapoyaGeometry.Run>();

        /// <summary>
        /// LoadRecipe accepts a recipe only when this is true, i.e. both points are set or there is
        /// at least one run.
        /// </summary>
        public bool HasInput
        {
            get { return (P1 != null && P2 != null) || Runs.Count > 0; }
        }
    }
}
