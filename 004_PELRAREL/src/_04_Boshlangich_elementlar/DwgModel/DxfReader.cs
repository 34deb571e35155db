/*
 * Reads an ASCII DXF file as pairs of lines, a group code and then its value, and turns it into a
 * DxfDocument of texts, polylines, circles and tables. Read makes one streaming pass as a small
 * state machine. An entity collects its groups until the next code 0, and only then is it
 * committed to the top-level list or to the block being read. After the pass, top-level entities
 * are converted, and INSERT references are expanded recursively through Expand. Expand maps
 * block-local points into drawing coordinates with Xf before AddText, AddPoly or AddCircle emit
 * output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// Минимальный ASCII DXF-ридер: секция ENTITIES, TEXT/MTEXT/LWPOLYLINE/POLYLINE/LINE/CIRCLE.
/// Внутри POLYLINE/LWPOLYLINE выделяем замкнутые контуры (флаг 1).
/// </summary>
public static class DxfReader
{
    public static DxfDocument Read(string path)
    {
        // Block names are matched case-insensitively, and a later block with the same name
        // replaces the earlier one.
        var blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        var top = new List<Ent>();

        // DXF R2007+ (AC1021) хранит текст в UTF-8; старые — в системной кодировке Windows.
        var enc = DetectEncoding(path);
        using (var sr = new StreamReader(path, enc, detectEncodingFromByteOrderMarks: false, bufferSize: 65536))
        {
            // section is null between a SECTION marker and its naming code 2. inBlock is true only
            // while the BLOCK header groups are being read, before the block's first entity.
            string? section = null;
            Block? cur = null;
            string? curName = null;
            Ent? cur_e = null;
            // Holds a POLYLINE whose points come from the VERTEX entities that follow it.
            Ent? poly = null;
            bool inBlock = false;

            while (true)
            {
                string? codeLine = sr.ReadLine();
                if (codeLine == null) break;
                // A trailing code line with no value line ends the loop.
                string? valLine = sr.ReadLine();
                if (valLine == null) break;

                // A non-numeric code line is skipped together with its value, so the code/value
                // pairing stays aligned.
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) continue;

                if (code == 0)
                {
                    var val = valLine.Trim();

                    // закрываем предыдущую сущность
                    if (cur_e != null && cur_e.Type == "VERTEX")
                    {
                        // A vertex only adds its 10/20 point to the open polyline and is never
                        // stored itself.
                        if (poly != null) poly.Pts!.Add(new P2(cur_e.X, cur_e.Y));
                    }
                    else if (cur_e != null && cur_e.Type == "POLYLINE")
                    {
                        poly = cur_e;   // POLYLINE: дальше идут VERTEX до SEQEND
                    }
                    else if (cur_e != null)
                    {
                        // This commit happens before an ENDBLK marker clears cur, so a block's
                        // last entity still lands in that block. Entities outside ENTITIES and
                        // BLOCKS are dropped.
                        if (cur != null && !inBlock) cur.Ents.Add(cur_e);
                        else if (section == "ENTITIES") top.Add(cur_e);
                    }
                    cur_e = null;

                    // Any marker other than VERTEX, normally SEQEND, closes the pending polyline.
                    if (poly != null && val != "VERTEX")
                    {
                        if (cur != null && !inBlock) cur.Ents.Add(poly);
                        else if (section == "ENTITIES") top.Add(poly);
                        poly = null;
                    }

                    if (val == "SECTION") { section = null; continue; }
                    if (val == "ENDSEC") { section = null; continue; }

                    if (section == "BLOCKS" && val == "BLOCK")
                    {
                        cur = new Block(); curName = null; inBlock = true; continue;
                    }
                    if (section == "BLOCKS" && val == "ENDBLK")
                    {
                        // A block that never received a code 2 name is discarded.
                        if (curName != null) blocks[curName] = cur!;
                        cur = null; inBlock = false; continue;
                    }
                    // The first entity marker after BLOCK ends the header, so later 2/10/20 groups
                    // go to the entity and not to the block.
                    if (cur != null) inBlock = false;   // заголовок блока закончился

                    // Types not listed leave cur_e null, so their groups are ignored further down.
                    switch (val)
                    {
                        case "TEXT": case "MTEXT": case "ATTRIB": case "INSERT": case "ACAD_TABLE":
                            cur_e = new Ent { Type = val }; break;
                        case "CIRCLE": case "MULTILEADER":
                            cur_e = new Ent { Type = val }; break;
                        case "LINE": case "LWPOLYLINE": case "POLYLINE":
                            cur_e = new Ent { Type = val, Pts = new List<P2>() }; break;
                        case "VERTEX":
                            if (poly != null) cur_e = new Ent { Type = val }; break;
                    }
                    continue;
                }

                if (code == 2 && section == null)
                {
                    // имя секции
                    section = valLine.Trim();
                    continue;
                }

                if (inBlock && cur != null)
                {
                    // Only the name and base point are taken from the header. Other header groups
                    // are dropped.
                    if (code == 2) curName = valLine.Trim();
                    else if (code == 10) cur.Bx = D(valLine);
                    else if (code == 20) cur.By = D(valLine);
                    continue;
                }

                if (cur_e == null) continue;

                if (cur_e.Type == "MULTILEADER")
                {
                    // 12/22 — точка текста, 41 — высота текста,
                    // первая пара 10/20 внутри LEADER_LINE — вершина стрелки.
                    var mlv = valLine.Trim();
                    if (code == 8) cur_e.Layer = mlv;
                    else if (code == 304 && mlv == "LEADER_LINE{") cur_e.MlInLine = true;
                    else if (code == 305) cur_e.MlInLine = false;
                    else if (code == 304 && !cur_e.MlText && !mlv.EndsWith("{"))  // текст выноски (304 без '{')
                    { cur_e.Text.Append(valLine); cur_e.MlText = true; }
                    else if (code == 12) cur_e.X = D(valLine);
                    else if (code == 22) cur_e.Y = D(valLine);
                    else if (code == 41 && cur_e.H == 0) cur_e.H = D(valLine);
                    else if (code == 10 && cur_e.MlInLine && !cur_e.MlArrow) cur_e.Ax = D(valLine);
                    else if (code == 20 && cur_e.MlInLine && !cur_e.MlArrow) { cur_e.Ay = D(valLine); cur_e.MlArrow = true; }
                    continue;
                }

                // Once set, every later group of this entity is ignored until the next code 0,
                // including layer and coordinates.
                if (code == 101) { cur_e.Embedded = true; continue; }   // дальше идут группы OLE-объекта
                if (cur_e.Embedded) continue;

                switch (code)
                {
                    case 8: cur_e.Layer = valLine.Trim(); break;
                    case 1:
                        // For INSERT and ACAD_TABLE, code 1 is not text. Their code 2 holds the
                        // block name instead.
                        if (cur_e.Type != "INSERT" && cur_e.Type != "ACAD_TABLE") cur_e.Text.Append(valLine);
                        break;
                    case 2: if (cur_e.Type is "INSERT" or "ACAD_TABLE") cur_e.Name = valLine.Trim(); break;
                    case 10: cur_e.X = D(valLine); break;
                    case 20:
                        cur_e.Y = D(valLine);
                        // An LWPOLYLINE vertex is recorded when its Y arrives, paired with the
                        // most recent X, so each 10 must come before its 20. A LINE keeps its
                        // start point in X/Y and its end point in X2/Y2.
                        if (cur_e.Type == "LWPOLYLINE") cur_e.Pts!.Add(new P2(cur_e.X, cur_e.Y));
                        break;
                    case 11: cur_e.X2 = D(valLine); break;
                    case 21: cur_e.Y2 = D(valLine); break;
                    // H doubles as text height and as CIRCLE radius.
                    case 40: if (cur_e.Type != "INSERT") cur_e.H = D(valLine); break;
                    case 41: if (cur_e.Type == "INSERT") cur_e.Sx = D(valLine); break;
                    case 42: if (cur_e.Type == "INSERT") cur_e.Sy = D(valLine); break;
                    // Degrees become radians, so 90 turns into π/2.
                    case 50: cur_e.Rot = D(valLine) * Math.PI / 180.0; break;
                    case 70:
                        if (cur_e.Type == "LWPOLYLINE" || cur_e.Type == "POLYLINE") cur_e.Flags = (int)D(valLine);
                        break;
                    case 4: case 5: case 6: case 7: case 9: break;
                    // MTEXT: группа 3 — продолжение текста
                    case 3:
                        // Chunks are appended in file order, ahead of the final code 1 chunk.
                        if (cur_e.Type == "MTEXT") cur_e.Text.Append(valLine);
                        break;
                }
            }

            // Commits an entity still open at end of file, but only inside ENTITIES.
            if (cur_e != null && section == "ENTITIES" && cur_e.Type != "VERTEX") top.Add(cur_e);
        }

        var doc = new DxfDocument();
        foreach (var e in top)
        {
            // Top-level entities use the identity transform and no layer override.
            if (e.Type is "TEXT" or "MTEXT" or "ATTRIB") AddText(doc, e, 0, 0, 1, 1, 0, null);
            else if (e.Type == "MULTILEADER" && e.MlText)
            {
                // выносная надпись: точка текста и вершина стрелки
                var mt = Clean(e.Text.ToString(), true);
                // Leader texts are added untransformed, and LeaderX/LeaderY are meaningful only
                // when HasLeader is true.
                if (mt.Length > 0) doc.Texts.Add(new DxfText
                {
                    X = e.X, Y = e.Y, Height = e.H, Text = mt, Layer = e.Layer,
                    HasLeader = e.MlArrow, LeaderX = e.Ax, LeaderY = e.Ay
                });
            }
            else if (e.Pts != null) AddPoly(doc, e, 0, 0, 0, 0, 1, 1, 0, null);
            else if (e.Type == "CIRCLE") AddCircle(doc, e, 0, 0, 0, 0, 1, 1, 0, null);
            else if (e.Type == "INSERT") Expand(doc, blocks, e, e.X, e.Y, e.Sx, e.Sy, e.Rot, e.Layer, 0);
            else if (e.Type == "ACAD_TABLE" && e.Name != null && blocks.TryGetValue(e.Name, out var blk))
                doc.Tables.Add(Table(blk, e));   // таблица как анонимный блок
        }
        return doc;
    }

    /// <summary>DXF R2007+ (версия $ACADVER от AC1021) хранит текст в UTF-8.
    /// Старые файлы — в Windows-1251 (или в системной кодировке, если она недоступна).</summary>
    private static Encoding DetectEncoding(string path)
    {
        using (var sr = new StreamReader(path, Encoding.ASCII))
        {
            // If $ACADVER is not among the first 400 lines, the file is treated as an older one.
            for (int n = 0; n < 400; n++)
            {
                string? l = sr.ReadLine();
                if (l == null) break;
                if (l.Trim() != "$ACADVER") continue;
                // Skips the group code line between the variable name and its value.
                sr.ReadLine();
                string ver = (sr.ReadLine() ?? "").Trim();
                // An ordinal comparison works because version strings share the "AC" prefix and
                // have equal length: AC1018 falls below AC1021, and AC1024 does not.
                if (string.CompareOrdinal(ver, "AC1021") >= 0) return new UTF8Encoding(false);
            }
        }
        // Code page 1251 needs this provider on .NET Core. A failure here falls through to
        // Encoding.Default.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
        try { return Encoding.GetEncoding(1251); }
        catch { return Encoding.Default; }
    }

    /// <summary>Числовой разбор независимо от системной культуры.</summary>
    private static double D(string s) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
        ? v : 0;

    /// <summary>
    /// Scales in block axes, rotates counterclockwise by rot, then translates by (ox, oy). For
    /// example, (1,0) with sx=2, rot=π/2 and origin (10,5) gives (10,7).
    /// </summary>
    private static void Xf(double x, double y, double ox, double oy, double sx, double sy, double rot, out double rx, out double ry)
    {
        double lx = x * sx, ly = y * sy;
        double c = Math.Cos(rot), s = Math.Sin(rot);
        rx = ox + lx * c - ly * s;
        ry = oy + lx * s + ly * c;
    }

    private static void AddText(DxfDocument doc, Ent e, double ox, double oy, double sx, double sy, double rot, string? layer)
    {
        // Empty text after cleaning is skipped. Height scales by |sy|, and text rotation is not
        // carried into the output.
        var t = Clean(e.Text.ToString(), e.Type == "MTEXT");
        if (t.Length == 0) return;
        Xf(e.X, e.Y, ox, oy, sx, sy, rot, out var rx, out var ry);
        doc.Texts.Add(new DxfText
        {
            X = rx, Y = ry, Height = e.H * Math.Abs(sy), Text = t,
            Layer = (string.IsNullOrEmpty(e.Layer) || e.Layer == "0") && layer != null ? layer : e.Layer
        });
    }

    private static void Expand(DxfDocument doc, Dictionary<string, Block> blocks, Ent ins,
                               double ox, double oy, double sx, double sy, double rot, string? layer, int depth)
    {
        // Nesting stops after depth 4, which also ends self-referencing blocks. An unnamed or
        // unknown block is skipped.
        if (depth > 4 || ins.Name == null || !blocks.TryGetValue(ins.Name, out var b)) return;
        foreach (var e in b.Ents)
        {
            double lx = e.X - b.Bx, ly = e.Y - b.By;     // локально вокруг базовой точки блока
            if (e.Type is "TEXT" or "MTEXT" or "ATTRIB")
            {
                // Texts get block-local coordinates here, while polylines and circles receive the
                // base point and subtract it themselves.
                var tmp = new Ent { Type = e.Type, Layer = e.Layer, X = lx, Y = ly, H = e.H };
                tmp.Text.Append(e.Text);
                AddText(doc, tmp, ox, oy, sx, sy, rot, layer);
            }
            else if (e.Pts != null) AddPoly(doc, e, b.Bx, b.By, ox, oy, sx, sy, rot, layer);
            else if (e.Type == "CIRCLE") AddCircle(doc, e, b.Bx, b.By, ox, oy, sx, sy, rot, layer);
            else if (e.Type == "INSERT")
            {
                // A nested insert's point is mapped into the parent's frame, scales multiply and
                // rotations add. The layer override stays the outermost insert's.
                Xf(lx, ly, ox, oy, sx, sy, rot, out var cx, out var cy);
                Expand(doc, blocks, e, cx, cy, sx * e.Sx, sy * e.Sy, rot + e.Rot, layer, depth + 1);
            }
        }
    }

    private static void AddPoly(DxfDocument doc, Ent e, double bx, double by, double ox, double oy, double sx, double sy, double rot, string? layer)
    {
        // A LINE becomes a two-point open polyline. Any list with fewer than two points yields
        // nothing.
        List<P2>? ls = e.Type == "LINE" ? new List<P2> { new P2(e.X, e.Y), new P2(e.X2, e.Y2) } : e.Pts;
        if (ls == null || ls.Count < 2) return;
        var pl = new DxfPoly
        {
            Closed = e.Type != "LINE" && (e.Flags & 1) == 1,
            Layer = (string.IsNullOrEmpty(e.Layer) || e.Layer == "0") && layer != null ? layer : e.Layer
        };
        foreach (var p in ls)
        {
            Xf(p.X - bx, p.Y - by, ox, oy, sx, sy, rot, out var x, out var y);
            pl.Pts.Add(new P2(x, y));
        }
        doc.Polys.Add(pl);
    }

    private static void AddCircle(DxfDocument doc, Ent e, double bx, double by, double ox, double oy, double sx, double sy, double rot, string? layer)
    {
        // The radius is in H, so circles with zero or negative radius are skipped. The radius
        // scales by |sx| only.
        if (e.H <= 0) return;
        Xf(e.X - bx, e.Y - by, ox, oy, sx, sy, rot, out var x, out var y);
        doc.Circles.Add(new DxfCircle
        {
            C = new P2(x, y), R = e.H * Math.Abs(sx),
            Layer = (string.IsNullOrEmpty(e.Layer) || e.Layer == "0") && layer != null ? layer : e.Layer
        });
    }

    /// <summary>ACAD_TABLE → матрица ячеек. Строки — группы по убыванию Y, внутри строки — по возрастанию X.</summary>
    private static DxfTable Table(Block b, Ent t)
    {
        // Cells are text entities of the table's block, in block-local coordinates. A missing
        // height defaults to 2.5, and cells are sorted from top to bottom.
        var cells = b.Ents.Where(e => e.Type is "MTEXT" or "TEXT")
                          .Select(e => (X: e.X, Y: e.Y, H: e.H > 0 ? e.H : 2.5, T: Clean(e.Text.ToString(), e.Type == "MTEXT")))
                          .Where(e => e.T.Length > 0).OrderByDescending(e => e.Y).ToList();
        var tbl = new DxfTable { X = t.X, Y = t.Y };
        if (cells.Count == 0) return tbl;

        // The row tolerance is 80% of the median height, but at least 1. Heights [2, 2.5, 3.5]
        // give 2.5 × 0.8 = 2.0.
        double th = Math.Max(1, cells.Select(c => c.H).OrderBy(h => h).ElementAt(cells.Count / 2) * 0.8);
        foreach (var row in Group(cells.Select(c => (c.Y, c.X, c.T)).ToList(), th))
            tbl.Rows.Add(row.OrderBy(r => r.X).Select(r => r.T).ToList());
        return tbl;
    }

    /// <summary>
    /// Expects items sorted by descending Y. A new row starts when an item lies more than tol below
    /// the row's first item, not its previous one. With tol 2, Y values 100, 99 and 97.5 form rows
    /// {100, 99} and {97.5}. An empty list yields no rows.
    /// </summary>
    private static IEnumerable<List<(double Y, double X, string T)>> Group(List<(double Y, double X, string T)> items, double tol)
    {
        List<(double Y, double X, string T)>? cur = null;
        double Y0 = 0;
        foreach (var it in items)
        {
            if (cur == null || Y0 - it.Y > tol)
            {
                if (cur != null) yield return cur;
                cur = []; Y0 = it.Y;
            }
            cur.Add(it);
        }
        if (cur != null) yield return cur;
    }

    /// <summary>Стирает форматирующие коды MTEXT (\f,\H,\C,\A,\P,\S,\W,\T,\Q,фигурные скобки) и \U+XXXX.</summary>
    public static string Clean(string s, bool mtext)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // \U+XXXX escapes are decoded first, so later steps see the actual characters.
        s = Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
        // %%C/%%D/%%P — стандартные контрольные последовательности AutoCAD
        // для Ø/°/±; декодируем до прочей зачистки.
        s = Regex.Replace(s, @"%%[cC]", "Ø");
        s = Regex.Replace(s, @"%%[dD]", "°");
        s = Regex.Replace(s, @"%%[pP]", "±");
        // Underline and overline toggles are removed.
        s = Regex.Replace(s, @"%%[uUoO]", "");
        if (mtext)
        {
            // \P becomes a line break and \~ becomes an ordinary space.
            s = s.Replace(@"\P", "\n").Replace(@"\~", " ");
            // дробь \S…^…; или \S…/…; → «…/…»; коды форматирования вида \A…; удаляем целиком
            s = Regex.Replace(s, @"\\S([^;^/#]*)[\^/#]([^;]*);", "$1/$2");
            // Codes that carry an argument are removed up to their terminating ';'. The
            // single-letter toggles on the next line have no argument.
            s = Regex.Replace(s, @"\\[ACcFfHhQTWp][^;\\]*;", "");
            s = Regex.Replace(s, @"\\[LlOoKkNn]", "");
            s = s.Replace("{", "").Replace("}", "");
            s = s.Replace(@"\\", @"\");
            s = s.Replace("^I", " ").Replace("^J", "\n");
        }
        // Runs of spaces and tabs collapse to one space while line breaks survive. Non-MTEXT text
        // gets only the escape, %% and whitespace steps.
        return Regex.Replace(s, @"[ \t]+", " ").Trim();
    }

    private sealed class Ent
    {
        public string Type = "";
        public string? Layer, Name;
        /// <summary>
        /// Sx and Sy default to 1, so an INSERT without 41/42 groups keeps its size.
        /// </summary>
        public double X, Y, H, Sx = 1, Sy = 1, Rot, X2, Y2;
        public int Flags;
        public bool Embedded;
        public List<P2>? Pts;
        public bool MlInLine, MlArrow, MlText;        // MULTILEADER: внутри линии выноски / стрелка уже взята / текст выноски уже взят
        public double Ax, Ay;                         // вершина стрелки MULTILEADER
        private StringBuilder? _text;
        /// <summary>
        /// The builder is created on first access.
        /// </summary>
        public StringBuilder Text => _text ??= new StringBuilder();
    }

    private sealed class Block
    {
        /// <summary>
        /// The block's base point, which is subtracted from its entities' coordinates before
        /// transformation.
        /// </summary>
        public double Bx, By;
        public List<Ent> Ents = [];
    }
}
