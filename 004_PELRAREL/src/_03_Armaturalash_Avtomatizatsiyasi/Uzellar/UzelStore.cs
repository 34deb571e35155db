/*
 * Captures the rebar on a host element into a portable "uzel" model, storing coordinates in
 * millimetres relative to the host's own frame. It can then re-create that rebar on another host,
 * optionally mirrored along local X. Models are saved as semicolon-separated UTF-8 text files with
 * percent-escaped text fields. Loading reads them back line by line: each Bar line opens a bar,
 * and the L/A lines after it add its curves. An isometric PNG preview drawn from the same model is
 * written next to each saved file, and the working folder comes from a small state file, falling
 * back to a Documents subfolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Localization;
using PelraRel.Core.Utils;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar;
using Color = System.Drawing.Color;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.Uzellar
{
    internal static class UzelStore
    {
        public const string Ext = ".bimuzuzel";
        /// <summary>
        /// Millimetres per foot; Revit stores lengths in feet, so Pt multiplies by this and Place
        /// divides by it.
        /// </summary>
        const double Ft = 304.8;

        public static string DefaultFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelraRel", "Uzellar");

        static string StatePath => SimpleStateFile.PathOf("UzelFolder.txt");
        public static string Folder
        {
            // Returns the stored path only when the state file exists and holds non-blank text;
            // any IO error is swallowed and DefaultFolder is used instead.
            get { try { if (File.Exists(StatePath)) { var s = File.ReadAllText(StatePath).Trim(); if (s.Length > 0) return s; } } catch { } return DefaultFolder; }
            // A null value is written as an empty file, which makes the getter fall back to
            // DefaultFolder.
            set { try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)); File.WriteAllText(StatePath, value ?? ""); } catch { } }
        }

        #region ==================== Сақлаш (захват) ====================

        /// <summary>Танланган асосдаги арматура → узел модели.</summary>
        public static Uzel Capture(Document doc, Element host, IList<Rebar> rebars, string name, string description)
        {
            // All captured points and vectors are expressed in this host frame, so the model can
            // be re-applied to a different host of the same kind.
            UzelFrame f = UzelFrame.Of(host);
            var u = new Uzel
            {
                Name = name,
                Description = description ?? "",
                Category = host.Category != null ? host.Category.Name : "",
                Author = Environment.UserName,
                Created = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                SizeX = f.SizeX,
                SizeY = f.SizeY,
                SizeZ = f.SizeZ,
            };
            // Each rebar becomes one UzelBar; a rebar is skipped if its centerline cannot be read
            // or yields no curves.
            foreach (var r in rebars)
            {
                var b = new UzelBar();
                b.BarType = doc.GetElement(r.GetTypeId())?.Name ?? "";
                // HookId goes through reflection, so any failure simply leaves the hook name at
                // its default.
                try { b.HookStart = doc.GetElement(HookId(r, 0))?.Name ?? ""; } catch { }
                try { b.HookEnd = doc.GetElement(HookId(r, 1))?.Name ?? ""; } catch { }
                try { b.OrientStart = (int)RebarCompat.GetHookOrientation(r, 0); b.OrientEnd = (int)RebarCompat.GetHookOrientation(r, 1); } catch { }
                try
                {
                    // Marked as a stirrup only when the bar is shape-driven and its shape's style
                    // is StirrupTie.
                    b.Stirrup = r.GetShapeDrivenAccessor() != null && doc.GetElement(r.GetShapeId()) is RebarShape rs && rs.RebarStyle == RebarStyle.StirrupTie;
                }
                catch { }
                try { b.Comment = r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? ""; } catch { }
                // Finds the first position that actually holds a bar, with n at least 1; if
                // DoesBarExistAtPosition throws, the position counts as existing. For example, if
                // positions 0 and 1 are hidden and 2 exists, start becomes 2.
                int start = 0, n = 1;
                try { n = Math.Max(1, r.NumberOfBarPositions); } catch { }
                for (int i = 0; i < n; i++)
                {
                    bool e = true;
                    try { e = r.DoesBarExistAtPosition(i); } catch { }
                    if (e) { start = i; break; }
                }
                IList<Curve> ctr;
                try { ctr = r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, start); }
                catch { continue; }
                foreach (var raw in ctr)
                {
                    // Each centerline curve passes through LiraZoneRevit.AtPosition with the start
                    // index before being mapped into the host frame.
                    var rr = LiraZoneRevit.AtPosition(r, raw, start);
                    var uc = new UzelCurve { P0 = Pt(f.ToLocal(rr.GetEndPoint(0))), P1 = Pt(f.ToLocal(rr.GetEndPoint(1))) };
                    // Arcs also keep their mid-parameter point, so that Place can rebuild them
                    // with the three-point Arc.Create.
                    if (rr is Arc) { uc.Arc = true; uc.PM = Pt(f.ToLocal(rr.Evaluate(0.5, true))); }
                    b.Curves.Add(uc);
                }
                if (b.Curves.Count == 0) continue;
                // The normal falls back to world Z if the shape-driven accessor is unavailable.
                var n2 = XYZ.BasisZ; try { n2 = r.GetShapeDrivenAccessor().Normal; } catch { }
                b.Normal = Vec(f.VecToLocal(n2));
                var pos = new List<int>();
                // Collects every existing position; Count is how many there are, but never less
                // than 1.
                for (int i = 0; i < n; i++) { bool e = true; try { e = r.DoesBarExistAtPosition(i); } catch { } if (e) pos.Add(i); }
                b.Count = Math.Max(1, pos.Count);
                // Spacing is the distance between the first two existing positions, converted to
                // millimetres; for example, origins 0.5 ft apart give 152.4 mm. OnNormalSide
                // records whether the second bar lies along the positive normal. If this fails,
                // Count resets to 1, so the bar is placed singly.
                if (pos.Count > 1)
                {
                    try
                    {
                        XYZ p0 = r.GetShapeDrivenAccessor().GetBarPositionTransform(pos[0]).Origin;
                        XYZ p1 = r.GetShapeDrivenAccessor().GetBarPositionTransform(pos[1]).Origin;
                        XYZ dsp = p1 - p0;
                        b.SpacingMm = dsp.GetLength() * Ft;
                        b.OnNormalSide = dsp.DotProduct(n2) >= 0;
                    }
                    catch { b.Count = 1; }
                }
                u.Bars.Add(b);
            }
            return u;
        }

        /// <summary>
        /// Looks up GetHookTypeId(int) first and then GetTerminationTypeId(int), using whichever
        /// the Rebar type exposes. Returns InvalidElementId if neither method is found or the
        /// result is not an ElementId.
        /// </summary>
        static ElementId HookId(Rebar r, int end)
        {
            var m = r.GetType().GetMethod("GetHookTypeId", new[] { typeof(int) })
                ?? r.GetType().GetMethod("GetTerminationTypeId", new[] { typeof(int) });
            return m != null ? (m.Invoke(r, new object[] { end }) as ElementId ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;
        }
        /// <summary>
        /// Points are converted from feet to millimetres, while Vec keeps direction components
        /// unscaled.
        /// </summary>
        static double[] Pt(XYZ p) => new[] { p.X * Ft, p.Y * Ft, p.Z * Ft };
        static double[] Vec(XYZ v) => new[] { v.X, v.Y, v.Z };

        #endregion

        #region ==================== Жойлаштириш ====================

        public sealed class PlaceResult { public int Created; public List<string> Warnings = new List<string>(); }

        /// <summary>Узелни танланган асосга жойлаштиради. mirror — чап/ўнг масофалар алмашади.</summary>
        public static PlaceResult Place(Document doc, Uzel u, Element host, bool mirror)
        {
            var res = new PlaceResult();
            UzelFrame f = UzelFrame.Of(host);
            // A size mismatch only adds a warning; placement still goes ahead.
            if (Diff(u.SizeX, f.SizeX) || Diff(u.SizeY, f.SizeY) || Diff(u.SizeZ, f.SizeZ))
                res.Warnings.Add(Lang.Pick("Асос ўлчамлари узелдагидан фарқ қилади (", "Размеры основы отличаются от узла (")
                    + Sz(u.SizeX, u.SizeY, u.SizeZ) + " → " + Sz(f.SizeX, f.SizeY, f.SizeZ) + Lang.Pick(") — арматурани текширинг.", ") — проверьте арматуру."));
            // The mirror axis is the midpoint of the stored X range, so mirroring keeps the bars
            // over the same span.
            double cx = MidX(u);
            var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
            var hookTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();
            foreach (var b in u.Bars)
            {
                try
                {
                    // Bar and hook types are matched by exact name. A missing bar type skips the
                    // bar with a warning, and an empty or unmatched hook name becomes null.
                    var t = barTypes.FirstOrDefault(x => x.Name == b.BarType);
                    if (t == null) { res.Warnings.Add(Lang.Pick("Арматура тури йўқ: ", "Нет типа арматуры: ") + b.BarType); continue; }
                    var hs = string.IsNullOrEmpty(b.HookStart) ? null : hookTypes.FirstOrDefault(x => x.Name == b.HookStart);
                    var he = string.IsNullOrEmpty(b.HookEnd) ? null : hookTypes.FirstOrDefault(x => x.Name == b.HookEnd);

                    // Maps stored millimetres to world coordinates, reflecting X about cx when
                    // mirroring; for example, with cx = 150, x = 100 becomes 200.
                    Func<double[], XYZ> srt = a =>
                    {
                        double x = mirror ? 2 * cx - a[0] : a[0];
                        return f.ToWorld(new XYZ(x / Ft, a[1] / Ft, a[2] / Ft));
                    };
                    var cur = new List<Curve>();
                    foreach (var c in b.Curves)
                    {
                        if (!c.Arc) cur.Add(Line.CreateBound(srt(c.P0), srt(c.P1)));
                        else cur.Add(Arc.Create(srt(c.P0), srt(c.P1), srt(c.PM)));
                    }
                    // Mirroring flips the X component of the normal, consistent with the reflected
                    // points.
                    var wn = new XYZ(mirror ? -b.Normal[0] : b.Normal[0], b.Normal[1], b.Normal[2]);
                    var n = f.VecToWorld(wn).Normalize();
                    var os = (RebarTerminationOrientation)b.OrientStart;
                    var oe = (RebarTerminationOrientation)b.OrientEnd;
                    // Left and Right are swapped; any value other than Left becomes Left.
                    if (mirror)
                    {
                        os = os == RebarTerminationOrientation.Left ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                        oe = oe == RebarTerminationOrientation.Left ? RebarTerminationOrientation.Right : RebarTerminationOrientation.Left;
                    }
                    var rb = RebarCompat.CreateFromCurves(doc,
                        b.Stirrup ? RebarStyle.StirrupTie : RebarStyle.Standard,
                        t, hs, he, host, n, cur, os, oe, true, true);
                    if (rb == null) { res.Warnings.Add(Lang.Pick("Стержень яратилмади (", "Стержень не создан (") + b.BarType + ")"); continue; }
                    // A layout is applied only when there are several bars and the spacing is
                    // above 1 mm, and the spacing is converted back to feet.
                    if (b.Count > 1 && b.SpacingMm > 1)
                    {
                        rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(b.Count, b.SpacingMm / Ft, b.OnNormalSide, true, true);
                    }
                    if (!string.IsNullOrEmpty(b.Comment))
                    {
                        try { rb.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(b.Comment); } catch { }
                    }
                    res.Created++;
                }
                catch (Exception e) { res.Warnings.Add(b.BarType + ": " + e.Message); }
            }
            return res;
        }

        /// <summary>
        /// Uses only curve endpoints, not arc midpoints; returns 0 when the model has no curves.
        /// </summary>
        static double MidX(Uzel u)
        {
            var xs = u.Bars.SelectMany(b => b.Curves).SelectMany(c => new[] { c.P0[0], c.P1[0] }).ToList();
            return xs.Count > 0 ? (xs.Min() + xs.Max()) / 2 : 0;
        }
        /// <summary>
        /// Sizes differ only when both are known (positive) and the gap exceeds max(20 mm, 5% of
        /// a). For example, a = 600 gives a tolerance of 30, so 640 counts as different and 620
        /// does not.
        /// </summary>
        static bool Diff(double a, double b) => a > 0 && b > 0 && Math.Abs(a - b) > Math.Max(20, 0.05 * a);
        static string Sz(double x, double y, double z) => Math.Round(x) + "×" + Math.Round(y) + "×" + Math.Round(z);

        #endregion

        #region ==================== файл ====================

        /// <summary>
        /// Invalid file-name characters become underscores, so names that differ only in those
        /// characters map to the same file.
        /// </summary>
        public static string SafeName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Writes a header line, then metadata lines, then each Bar line followed by its curve
        /// lines; the order must match what Load parses. An existing file of the same name is
        /// overwritten, and FilePath is updated.
        /// </summary>
        public static void Save(Uzel u, string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, SafeName(u.Name) + Ext);
            var sb = new StringBuilder();
            sb.AppendLine("PELRAREL_UZEL;1");
            sb.AppendLine("Name;" + Esc(u.Name));
            sb.AppendLine("Category;" + Esc(u.Category));
            sb.AppendLine("Description;" + Esc(u.Description));
            sb.AppendLine("Author;" + Esc(u.Author));
            sb.AppendLine("Created;" + Esc(u.Created));
            // N writes at most three decimals in invariant culture, so values are rounded on save.
            sb.AppendLine("Size;" + N(u.SizeX) + ";" + N(u.SizeY) + ";" + N(u.SizeZ));
            foreach (var b in u.Bars)
            {
                sb.AppendLine("Bar;" + Esc(b.BarType) + ";" + Esc(b.HookStart) + ";" + Esc(b.HookEnd) + ";"
                    + b.OrientStart + ";" + b.OrientEnd + ";" + (b.Stirrup ? 1 : 0) + ";"
                    + N(b.Normal[0]) + ";" + N(b.Normal[1]) + ";" + N(b.Normal[2]) + ";"
                    + b.Count + ";" + N(b.SpacingMm) + ";" + (b.OnNormalSide ? 1 : 0) + ";" + Esc(b.Comment));
                foreach (var c in b.Curves)
                    sb.AppendLine((c.Arc ? "A;" : "L;") + string.Join(";", c.P0.Concat(c.P1).Concat(c.PM ?? new double[0]).Select(N)));
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            u.FilePath = path;
            // A failed preview does not affect the saved model file.
            try { SavePreview(u, Path.ChangeExtension(path, ".png")); } catch { }
        }

        public static List<Uzel> LoadAll(string folder)
        {
            var res = new List<Uzel>();
            if (!Directory.Exists(folder)) return res;
            // Searches subfolders too, in path order; unreadable or malformed files are silently
            // left out.
            foreach (var file in Directory.GetFiles(folder, "*" + Ext, SearchOption.AllDirectories).OrderBy(x => x))
            {
                try { res.Add(Load(file)); } catch { }
            }
            return res;
        }

        /// <summary>
        /// Dispatches on the first field. Unknown tags, including the header, are ignored, and
        /// curve lines that appear before any Bar line are dropped. Parse errors propagate to the
        /// caller.
        /// </summary>
        public static Uzel Load(string path)
        {
            var u = new Uzel { FilePath = path };
            UzelBar cur = null;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var p = line.Split(';');
                switch (p[0])
                {
                    case "Name": u.Name = Unesc(p[1]); break;
                    case "Category": u.Category = Unesc(p[1]); break;
                    case "Description": u.Description = Unesc(p[1]); break;
                    case "Author": u.Author = Unesc(p[1]); break;
                    case "Created": u.Created = Unesc(p[1]); break;
                    case "Size": u.SizeX = D(p[1]); u.SizeY = D(p[2]); u.SizeZ = D(p[3]); break;
                    case "Bar":
                        cur = new UzelBar
                        {
                            BarType = Unesc(p[1]), HookStart = Unesc(p[2]), HookEnd = Unesc(p[3]),
                            OrientStart = int.Parse(p[4]), OrientEnd = int.Parse(p[5]),
                            Stirrup = p[6] == "1", Normal = new[] { D(p[7]), D(p[8]), D(p[9]) },
                            Count = int.Parse(p[10]), SpacingMm = D(p[11]), OnNormalSide = p[12] == "1",
                            Comment = p.Length > 13 ? Unesc(p[13]) : "",
                        };
                        u.Bars.Add(cur);
                        break;
                    case "A":
                    case "L":
                        if (cur != null)
                        {
                            var c = new UzelCurve { Arc = p[0] == "A", P0 = new[] { D(p[1]), D(p[2]), D(p[3]) }, P1 = new[] { D(p[4]), D(p[5]), D(p[6]) } };
                            if (c.Arc) c.PM = new[] { D(p[7]), D(p[8]), D(p[9]) };
                            cur.Curves.Add(c);
                        }
                        break;
                }
            }
            // A model without a Name line takes the file name as its name.
            if (string.IsNullOrEmpty(u.Name)) u.Name = Path.GetFileNameWithoutExtension(path);
            return u;
        }

        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// % is escaped first and restored last, which keeps the round trip exact; for example,
        /// "a;b%" becomes "a%3Bb%25". A \r becomes a space and is not restored.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("\r", " ").Replace("\n", "%0A");
        static string Unesc(string s) => (s ?? "").Replace("%0A", "\n").Replace("%3B", ";").Replace("%25", "%");

        #endregion

        #region ==================== превью ====================

        /// <summary>
        /// Projects points isometrically: sx = (x − y)·0.866 and sy = −z + (x + y)/2. Because
        /// screen Y grows downward, −z makes up point up.
        /// </summary>
        public static Bitmap Preview(Uzel u, int w, int h, bool mirror = false)
        {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                double cx = MidX(u);
                Func<double[], PointF> prj = a =>
                {
                    double x = mirror ? 2 * cx - a[0] : a[0];
                    double sx = (x - a[1]) * 0.866;
                    double sy = -a[2] + (x + a[1]) * 0.5;
                    return new PointF((float)sx, (float)sy);
                };
                var segs = new List<PointF[]>();
                foreach (var b in u.Bars)
                {
                    // At most 40 copies per bar are drawn.
                    int cnt = Math.Min(b.Count, 40);
                    for (int i = 0; i < cnt; i++)
                    {
                        // When copies are capped, the step is stretched so the last copy still
                        // lands at the set's full length. For example, with Count 100, the factor
                        // is 99/39, and i = 39 reaches 99 spacings.
                        double off = (b.OnNormalSide ? 1 : -1) * i * b.SpacingMm * (b.Count > cnt ? (double)(b.Count - 1) / Math.Max(1, cnt - 1) : 1);
                        foreach (var c in b.Curves)
                        {
                            Func<double[], double[]> sh = a => new[] { a[0] + b.Normal[0] * off, a[1] + b.Normal[1] * off, a[2] + b.Normal[2] * off };
                            // An arc is drawn as two straight segments through its midpoint.
                            if (c.Arc) segs.Add(new[] { prj(sh(c.P0)), prj(sh(c.PM)), prj(sh(c.P1)) });
                            else segs.Add(new[] { prj(sh(c.P0)), prj(sh(c.P1)) });
                        }
                    }
                }
                // With nothing to draw, a blank white bitmap is returned.
                if (segs.Count == 0) return bmp;
                float minX = segs.SelectMany(s => s).Min(p => p.X), maxX = segs.SelectMany(s => s).Max(p => p.X);
                float minY = segs.SelectMany(s => s).Min(p => p.Y), maxY = segs.SelectMany(s => s).Max(p => p.Y);
                // A uniform scale fits the drawing inside a 10 px margin, and Math.Max(1, …)
                // avoids dividing by zero for flat extents.
                float sc = Math.Min((w - 20) / Math.Max(1, maxX - minX), (h - 20) / Math.Max(1, maxY - minY));
                using (var pen = new Pen(Color.FromArgb(230, 120, 20), 1.6f))
                {
                    foreach (var s in segs)
                    {
                        var pts = s.Select(p => new PointF(10 + (p.X - minX) * sc, 10 + (p.Y - minY) * sc)).ToArray();
                        g.DrawLines(pen, pts);
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Previews saved to disk are 320×320 and never mirrored.
        /// </summary>
        static void SavePreview(Uzel u, string path)
        {
            using (var b = Preview(u, 320, 320))
                b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        #endregion
    }
}
