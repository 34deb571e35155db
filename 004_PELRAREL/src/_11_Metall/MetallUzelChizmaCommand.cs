/*
 * Builds a drawing view for each distinct type of steel beam-connection node in the project,
 * annotates it, and places the views on numbered sheets. Run takes the selected node instances, or
 * every node in the document if none qualify, and groups them by family and type name. For each
 * group, the first instance gets a view from MakeView. Annotate then adds break lines, dimensions,
 * tags, weld symbols, a kf note and a spot elevation, using geometry gathered by Read. MakeSheets
 * lays the finished views out six per sheet. All of this runs inside one transaction group, and
 * per-step errors are collected and reported in a single dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelraRel._11_Metall
{
    /// <summary>
    /// Серия 2.440-2 вып.1 узлы 20-25: har bir tugun turi uchun chizma ko'rinishi
    /// (listlar, o'lchamlar, markalar, choklar, izoh) + varaqlarga avtomatik joylash.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed partial class MetallUzelChizmaCommand : IExternalCommand
    {
        /// <summary>
        /// Millimetre-to-foot factor: multiplying a millimetre value gives Revit internal feet, and
        /// dividing a feet value gives millimetres (304.8 mm per foot).
        /// </summary>
        private const double Ft = 1.0 / 304.8;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // A refused license ends the command as Cancelled before any document access.
            if (!Core.Licensing.LicenseGuard.Demand(GetType()))
            {
                return Result.Cancelled;
            }
            return Run(data.Application.ActiveUIDocument);
        }

        internal static Result Run(UIDocument uiDoc)
        {
            Document doc = uiDoc?.Document;
            // Family documents are rejected because the node instances and sheets only make sense
            // in a project.
            if (doc == null || doc.IsFamilyDocument)
            {
                LTaskDialog.Show(S2440.Title, Lang.Pick("Лойиҳа файлини очинг.", "Откройте файл проекта."));
                return Result.Cancelled;
            }
            try
            {
                // The selection is tried first; only elements passing S2440.IsNode are kept, so a
                // selection of unrelated elements falls through to the whole-document search
                // below.
                List<FamilyInstance> nodes = uiDoc.Selection.GetElementIds()
                    .Select(doc.GetElement).Where(S2440.IsNode).Cast<FamilyInstance>().ToList();
                if (nodes.Count == 0)
                {
                    nodes = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>().Where(S2440.IsNode).ToList();
                }
                if (nodes.Count == 0)
                {
                    LTaskDialog.Show(S2440.Title, Lang.Pick("2.440-2 тугунлари топилмади. Аввал «Узел 2.440-2» буйруғи билан жойланг.", "Узлы 2.440-2 не найдены. Сначала установите их командой «Узел 2.440-2»."));
                    return Result.Cancelled;
                }
                // One drawing per family-and-type pair. The key joins both names with "|", and
                // ordering by that key fixes the view index ndx passed to MakeView, e.g. keys
                // "A|1" and "A|2" get 1 and 2.
                List<IGrouping<string, FamilyInstance>> groups = nodes
                    .GroupBy(n => n.Symbol.FamilyName + "|" + n.Symbol.Name)
                    .OrderBy(g => g.Key)
                    .ToList();
                List<string> errs = new List<string>();
                List<View> layouts = new List<View>();
                ViewSheet firstSheet = null;
                // Wrapping the per-node transactions in a group and calling Assimilate at the end
                // merges them into a single undo step.
                using (TransactionGroup tg = new TransactionGroup(doc, Lang.Pick("PelraRel — тугун чизмалари", "PelraRel — чертежи узлов")))
                {
                    tg.Start();
                    int ndx = 0;
                    foreach (IGrouping<string, FamilyInstance> g in groups)
                    {
                        ndx++;
                        // Only the first instance of each group is drawn, since all members share
                        // the same type.
                        FamilyInstance fi = g.First();
                        View layout = null;
                        // View creation has its own transaction. On failure it is rolled back, the
                        // error is recorded, and continue skips annotation and layout for that
                        // group.
                        using (Transaction t = new Transaction(doc, "view"))
                        {
                            t.Start();
                            S2440.Quiet(t);
                            try
                            {
                                layout = MakeView(doc, fi, ndx);
                                t.Commit();
                            }
                            catch (Exception ex)
                            {
                                t.RollBack();
                                errs.Add($"{fi.Symbol.Name}: {ex.Message}");
                                continue;
                            }
                        }
                        // Annotation runs in a separate transaction so that a failure here rolls
                        // back only the annotations while keeping the already committed view. The
                        // view is still added to layouts.
                        using (Transaction t2 = new Transaction(doc, "ann"))
                        {
                            t2.Start();
                            S2440.Quiet(t2);
                            try
                            {
                                Annotate(doc, layout, fi, errs);
                                t2.Commit();
                            }
                            catch (Exception ex)
                            {
                                t2.RollBack();
                                errs.Add($"{fi.Symbol.Name} (оформление): {ex.Message}");
                            }
                        }
                        layouts.Add(layout);
                    }
                    // Sheets are created only when at least one view survived; otherwise
                    // firstSheet stays null and the active view is left unchanged.
                    if (layouts.Count > 0)
                    {
                        using (Transaction t3 = new Transaction(doc, "sheet"))
                        {
                            t3.Start();
                            S2440.Quiet(t3);
                            firstSheet = MakeSheets(doc, layouts, errs);
                            t3.Commit();
                        }
                    }
                    tg.Assimilate();
                }
                if (firstSheet != null)
                {
                    uiDoc.ActiveView = firstSheet;
                }

                StringBuilder sb = new StringBuilder();
                // The summary counts the views that were placed and lists at most the first 10
                // collected errors.
                sb.AppendLine(Lang.Pick("Тугун чизмалари: ", "Чертежей узлов: ") + layouts.Count);
                foreach (string e in errs.Take(10))
                {
                    sb.AppendLine("⚠ " + e);
                }
                LTaskDialog.Show(S2440.Title, sb.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception not handled by the inner steps is reported through CrashReporter
                // and shown to the user, and the command returns Failed.
                CrashReporter.Report("MetallUzelChizmaCommand", ex, "command", false);
                LTaskDialog.Show(S2440.Title, ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Geometry of one node gathered by Read. O and X are the instance origin and X axis, and D
        /// is the horizontal direction perpendicular to X. Top is the beam's bounding-box top Z in
        /// feet. Hs, TwS, TRib and TPl are section height, web thickness, rib thickness and plate
        /// thickness in millimetres. IsCol marks the beam-to-column family.
        /// </summary>
        private sealed class Geo
        {
            public XYZ O;
            public XYZ X;
            public XYZ D;
            public Element Beam;
            public double Top;
            public double Hs;
            public double TwS;
            public double TRib;
            public double TPl;
            public bool IsCol;
        }

        private static Geo Read(Document doc, FamilyInstance fi)
        {
            Transform tr = fi.GetTransform();
            Geo g = new Geo { O = tr.Origin, X = tr.BasisX };
            // Crossing BasisX with world Z gives a horizontal vector perpendicular to the node
            // axis, which is the direction the node's beam is expected to run.
            g.D = tr.BasisX.CrossProduct(XYZ.BasisZ).Normalize();
            g.IsCol = fi.Symbol.FamilyName == "ADSK_Серия 2.440-2 в.1_Узел 20-25_Балка-Колонна";
            // тугун балкасини ReferencePlane номи орқали топиш, бўлмаса энг яқинини олиш
            if (fi.Host is ReferencePlane rp && rp.Name.StartsWith("PelraRel_uz_"))
            {
                // The host plane name after the prefix is split on underscores, and the first
                // token is parsed as an element id, e.g. "PelraRel_uz_12345_2" yields beam id
                // 12345. Non-numeric tokens leave Beam null.
                string[] p = rp.Name.Substring("PelraRel_uz_".Length).Split('_');
                if (p.Length > 0 && long.TryParse(p[0], out long bid))
                {
                    g.Beam = doc.GetElement(new ElementId(bid));
                }
            }
            if (g.Beam == null)
            {
                // Fallback search: among framing elements with straight location lines whose
                // horizontal direction (from S2440.H) is within about 26° of D (|dot| ≥ 0.9), take
                // the one with the endpoint closest to the node origin.
                double md = double.MaxValue;
                foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
                {
                    Line ln = (e.Location as LocationCurve)?.Curve as Line;
                    if (ln == null) continue;
                    XYZ d = S2440.H(ln.Direction);
                    if (d == null || Math.Abs(d.DotProduct(g.D)) < 0.9) continue;
                    double dd = Math.Min(ln.GetEndPoint(0).DistanceTo(g.O), ln.GetEndPoint(1).DistanceTo(g.O));
                    if (dd < md) { md = dd; g.Beam = e; }
                }
            }
            if (g.Beam == null)
            {
                // Without a beam no geometry can be derived, so the exception aborts this node's
                // annotation step, and Run records it.
                throw new InvalidOperationException(Lang.Pick("Тугун балкаси топилмади.", "Балка узла не найдена."));
            }
            S2440.Sec s = S2440.ReadSec(g.Beam);
            // When S2440.ReadSec returns null, section height and web thickness fall back to 200
            // mm and 6 mm.
            g.Hs = s != null ? s.H : 200;
            g.TwS = s != null ? s.Tw : 6;
            g.Top = g.Beam.get_BoundingBox(null).Max.Z;
            g.TRib = S2440.GetMm(fi.Symbol, "Ребро_Толщина", 8);
            g.TPl = S2440.GetMm(fi.Symbol, "Планка_Толщина", 10);
            return g;
        }

        /// <summary>
        /// Тугун кўринишини безаш: узилиш чизиқлари, ўлчамлар, маркалар, чоклар, kf изоҳи ва отметка.
        /// </summary>
        private static void Annotate(Document doc, View v, FamilyInstance fi, List<string> errs)
        {
            // Geo is read inside the annotation transaction, and Regenerate makes the view's crop
            // box reflect the view just committed before its transform is used.
            Geo G = Read(doc, fi);
            doc.Regenerate();
            BoundingBoxXYZ cb = v.CropBox;
            Transform T = cb.Transform;
            Transform Ti = T.Inverse;
            // кесим кути текислигидаги мм координаталари
            Func<double, double, XYZ> S = (x, y) => T.OfPoint(new XYZ(x * Ft, y * Ft, 0));
            // C is the inverse of S: it takes a model point into crop-box local coordinates and
            // returns them in millimetres, so all layout arithmetic below is in millimetres
            // relative to the crop box.
            Func<XYZ, XYZ> C = p => { XYZ q = Ti.OfPoint(p); return new XYZ(q.X / Ft, q.Y / Ft, q.Z / Ft); };
            double xl = cb.Min.X / Ft, xr = cb.Max.X / Ft;
            // cy is the crop-local height of the beam top above the node origin, and xFace is the
            // crop-local X of the node origin. Both serve as anchors for every offset that
            // follows.
            double cy = C(new XYZ(G.O.X, G.O.Y, G.Top)).Y;          // балканинг юқори юзи
            double xFace = C(G.O).X;

            // тугуннинг ичма-ич жойлашган деталлари
            List<FamilyInstance> feats = new List<FamilyInstance>();
            // A depth-first walk over nested sub-components collects every level of parts inside
            // the node, not only its direct children.
            Stack<FamilyInstance> st = new Stack<FamilyInstance>();
            st.Push(fi);
            while (st.Count > 0)
            {
                foreach (FamilyInstance x in st.Pop().GetSubComponentIds().Select(doc.GetElement).OfType<FamilyInstance>())
                {
                    feats.Add(x);
                    st.Push(x);
                }
            }
            List<FamilyInstance> lists = feats.Where(x => x.Symbol.FamilyName.Contains("Лист")).ToList();
            // box projects all eight corners of an element's model bounding box into crop
            // millimetres and returns [xmin, xmax, ymin, ymax]. The view-specific box is used only
            // when the model box is null.
            Func<Element, double[]> box = e =>
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null) ?? e.get_BoundingBox(v);
                double x0 = 1e9, x1 = -1e9, y0 = 1e9, y1 = -1e9;
                foreach (double x in new[] { b.Min.X, b.Max.X })
                {
                    foreach (double y in new[] { b.Min.Y, b.Max.Y })
                    {
                        foreach (double z in new[] { b.Min.Z, b.Max.Z })
                        {
                            XYZ q = C(new XYZ(x, y, z));
                            x0 = Math.Min(x0, q.X);
                            x1 = Math.Max(x1, q.X);
                            y0 = Math.Min(y0, q.Y);
                            y1 = Math.Max(y1, q.Y);
                        }
                    }
                }
                return new[] { x0, x1, y0, y1 };
            };
            // узун лист (> 150 мм) ва кичик лист (> 20 мм)
            FamilyInstance plate = null, gplate = null;
            // Plates are told apart by projected width. The first plate wider than 150 mm becomes
            // gplate; the first one between 20 and 150 mm becomes plate. For example, widths 200,
            // 90 and 15 give gplate = 200 and plate = 90.
            foreach (FamilyInstance b in lists)
            {
                double[] bb = box(b);
                double dx = bb[1] - bb[0];
                if (dx > 150)
                {
                    if (gplate == null) { gplate = b; }
                }
                else if (dx > 20 && plate == null) { plate = b; }
            }
            // Missing plates are replaced by default rectangles tied to the face and beam height,
            // e.g. Hs = 200 gives the small plate y range cy−190 to cy−10 and x range xFace to
            // xFace+80.
            double[] pb = plate != null ? box(plate) : new[] { xFace, xFace + 80, cy - G.Hs + 10, cy - 10 };
            double[] gb = gplate != null ? box(gplate) : new[] { xFace + 20, xFace + 220, cy - G.Hs + 20, cy - 20 };
            // Bolt count, extreme-bolt spacing and offset from the beam web come from type
            // parameters, defaulting to 2, 80 mm and 45 mm. bo becomes an absolute crop X.
            int bn = (int)Math.Round(S2440.GetMm(fi.Symbol, "Болт_Количество", 2));
            double bs = S2440.GetMm(fi.Symbol, "Болт_Расстояние между крайними", 80);
            double bo = xFace + S2440.GetMm(fi.Symbol, "Болт_Расстояние от стенки ГБ", 45);
            // болт қаторлари лист ўртасига нисбатан
            double wy = (gb[2] + gb[3]) / 2.0;
            List<double> brs = new List<double>();
            // Bolt rows are spread symmetrically about the big plate's mid-height. For bn = 3, bs
            // = 80 and wy = 0, the rows are 40, 0 and −40. A count of 0 or 1 still yields one row
            // at wy, and the bn ≤ 1 test avoids dividing by zero.
            for (int i = 0; i < Math.Max(1, bn); i++)
            {
                brs.Add(bn <= 1 ? wy : wy + bs / 2.0 - i * bs / (bn - 1));
            }

            // узилиш чизиқлари
            try { Breaks(doc, v, cb); } catch (Exception e) { errs.Add("обрыв: " + e.Message); }

            // ўлчам чизиқлари: вертикал (лист ва болтлар) ва горизонтал
            try
            {
                GraphicsStyle gs = RefStyle(doc);
                // A linear dimension type is picked by name prefix, excluding names containing
                // "Округл". If none matches, the dimensions keep the document default type.
                DimensionType dt = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                    .FirstOrDefault(x => x.StyleType == DimensionStyleType.Linear && x.Name.StartsWith("ADSK_Основной_2.5 мм") && !x.Name.Contains("Округл"));
                // Vertical dimension chain: big plate top, big plate bottom, then each bolt row.
                List<double> ys = new List<double> { gb[3], gb[2] };
                foreach (double v0 in brs)
                {
                    ys.Add(v0);
                }
                // Values are snapped to whole millimetres relative to the first entry,
                // deduplicated and sorted top-down. The next line then drops any entry within 2 mm
                // of its predecessor in that sorted list, so near-coincident references do not
                // create zero-length segments.
                ys = ys.Select(y => ys[0] + Math.Round(y - ys[0])).Distinct().OrderByDescending(y => y).ToList();
                ys = ys.Where((y, i) => i == 0 || Math.Abs(y - ys[i - 1]) > 2).ToList();
                // Despite its name, y0 is the X position of the vertical chain: 30 mm right of the
                // big plate, but kept at least 40 mm inside the right crop edge.
                double y0 = Math.Min(gb[1] + 30, xr - 40);
                ReferenceArray ra = new ReferenceArray();
                foreach (double yy in ys)
                {
                    ra.Append(RefLine(doc, v, gs, S(y0 - 5, yy), S(y0 + 5, yy)));
                }
                // A dimension needs at least two references, so a chain that collapsed to one
                // value is skipped.
                if (ra.Size >= 2)
                {
                    Dimension dim = doc.Create.NewDimension(v, Line.CreateBound(S(y0 + 20, ys[0]), S(y0 + 20, ys.Last())), ra);
                    if (dt != null)
                    {
                        dim.DimensionType = dt;
                    }
                }
                // Horizontal chain: node face, big plate right edge, and bolt line. It gets the
                // same snapping and 2 mm thinning, and its short reference ticks sit 25–35 mm
                // above the beam top with the dimension line at 50 mm.
                List<double> xs = new List<double> { xFace, gb[1], bo };
                xs = xs.Select(x => xFace + Math.Round(x - xFace)).OrderBy(x => x).ToList();
                xs = xs.Where((x, i) => i == 0 || Math.Abs(x - xs[i - 1]) > 2).ToList();
                ReferenceArray ra2 = new ReferenceArray();
                foreach (double xx in xs)
                {
                    ra2.Append(RefLine(doc, v, gs, S(xx, cy + 25), S(xx, cy + 35)));
                }
                if (ra2.Size >= 2)
                {
                    Dimension dim2 = doc.Create.NewDimension(v, Line.CreateBound(S(xs[0], cy + 50), S(xs.Last(), cy + 50)), ra2);
                    if (dt != null)
                    {
                        dim2.DimensionType = dt;
                    }
                }
            }
            catch (Exception e)
            {
                errs.Add("размер: " + e.Message);
            }

            // MARKALAR: Марка изделия (балка, таянч элемент), Наименование (листлар)
            try
            {
                ElementId mk = TagType(doc, BuiltInCategory.OST_StructuralFramingTags, "Марка изделия");
                ElementId nm = TagType(doc, BuiltInCategory.OST_MultiCategoryTags, "Наименование");
                Element mkSup = Support(doc, v, cb, G);
                // mkOff is the vertical clearance used to place the support tag: the node beam
                // height, or the support height in millimetres if the support is a framing element
                // and taller.
                double mkOff = G.Hs;
                if (mkSup != null && mkSup.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming)
                {
                    BoundingBoxXYZ mb = mkSup.get_BoundingBox(null);
                    mkOff = Math.Max(mkOff, (mb.Max.Z - mb.Min.Z) / Ft);
                }
                if (mk != ElementId.InvalidElementId)
                {
                    // The node beam's tag is placed 120 mm left of the right crop edge and 90 mm
                    // below the beam bottom.
                    IndependentTag.Create(doc, mk, v.Id, new Reference(G.Beam), true, TagOrientation.Horizontal, S(xr - 120, cy - G.Hs - 90));
                    if (mkSup != null)
                    {
                        double vmax = 0;
                        BoundingBoxXYZ mb2 = mkSup.get_BoundingBox(null);
                        foreach (double xx in new[] { mb2.Min.X, mb2.Max.X })
                        {
                            foreach (double yy in new[] { mb2.Min.Y, mb2.Max.Y })
                            {
                                // vmax is how far the support's bottom corners reach to the left
                                // of the face, in crop millimetres. It is capped at 600 mm when
                                // positioning the column tag below.
                                vmax = Math.Max(vmax, xFace - C(new XYZ(xx, yy, mb2.Min.Z)).X);
                            }
                        }
                        XYZ tp = G.IsCol ? S(xFace - Math.Min(vmax, 600) - 280, cy - G.Hs - 200) : S(Math.Max(xl + 60, xFace - 200), cy - mkOff - 70);
                        IndependentTag tb = IndependentTag.Create(doc, mk, v.Id, new Reference(mkSup), true, TagOrientation.Horizontal, tp);
                        // The head position is set again after creation. Failures here and in the
                        // leader setup are ignored so that the tag itself is kept.
                        try { tb.TagHeadPosition = tp; } catch { }
                        if (G.IsCol)
                        {
                            // For the column case, the leader gets a free end placed 15 mm inside
                            // the capped support extent, at the same height as the tag head.
                            try { tb.LeaderEndCondition = LeaderEndCondition.Free; tb.SetLeaderEnd(new Reference(mkSup), S(xFace - Math.Min(vmax, 600) + 15, cy - G.Hs - 200)); } catch { }
                        }
                    }
                }
                if (nm != ElementId.InvalidElementId)
                {
                    // Name tags go only on plates that were actually found; default rectangles
                    // have no element to tag.
                    if (plate != null)
                    {
                        IndependentTag.Create(doc, nm, v.Id, new Reference(plate), true, TagOrientation.Horizontal, S(xFace - 60, cy + 90));
                    }
                    if (gplate != null)
                    {
                        IndependentTag.Create(doc, nm, v.Id, new Reference(gplate), true, TagOrientation.Horizontal, S(xr - 60, (gb[2] + gb[3]) / 2));
                    }
                }
            }
            catch (Exception e)
            {
                errs.Add("марка: " + e.Message);
            }

            // заводской чок белгилари ва kf изоҳи
            try
            {
                // A type whose name contains "М10" is preferred, otherwise the first type of that
                // family. A symbol type must be active before instances can be placed.
                FamilySymbol sop = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(x => x.FamilyName == "ADSK_ЭУ_Компонент_Сварка угловая_Заводская")
                    .OrderBy(x => x.Name.Contains("М10") ? 0 : 1).FirstOrDefault();
                if (sop != null)
                {
                    if (!sop.IsActive) sop.Activate();
                    double ylo = pb[2], yhi = pb[3];
                    // Weld symbols are stacked every 60 mm and centred in the small plate's
                    // height. For a 200 mm span, nsop = 3, ytop = ylo + 10, and centres fall at
                    // ylo + 40, 100 and 160. For a 50 mm span, one symbol sits at mid-height.
                    int nsop = Math.Max(1, (int)Math.Floor((yhi - ylo) / 60.0));
                    double ytop = ylo + (yhi - ylo - nsop * 60) / 2.0;
                    for (int k = 0; k < nsop; k++)
                    {
                        double yc = ytop + k * 60 + 30;
                        XYZ pt = S(xFace, yc);
                        FamilyInstance so = doc.Create.NewFamilyInstance(pt, sop, v);
                        // Each symbol is rotated 90° about the view direction and the document
                        // regenerated so box sees the rotated extent. It is then moved so its left
                        // edge lies on xFace and its vertical centre on yc; T.OfVector turns the
                        // millimetre offset into a model vector.
                        ElementTransformUtils.RotateElement(doc, so.Id, Line.CreateBound(pt, pt + v.ViewDirection), Math.PI / 2);
                        doc.Regenerate();
                        double[] sb = box(so);
                        ElementTransformUtils.MoveElement(doc, so.Id, T.OfVector(new XYZ((xFace - sb[0]) * Ft, (yc - (sb[2] + sb[3]) / 2.0) * Ft, 0)));
                    }
                }

                // kf ребро қалинлигидан ҳисобланади
                int kf = G.TRib <= 8 ? 5 : 6;
                TextNoteType tt = TextType(doc);
                string note =
                    "kf=" + kf.ToString();
                // The note sits 60 mm right of the small plate and 110 mm below the beam bottom.
                // Its arc leader ends on the face at the plate's mid-height.
                TextNote tn = TextNote.Create(doc, v.Id, S(pb[1] + 60, cy - G.Hs - 110), note, tt.Id);
                Leader ld = tn.AddLeader(TextNoteLeaderTypes.TNLT_ARC_R);
                ld.End = S(xFace, (pb[2] + pb[3]) / 2.0);
            }
            catch (Exception e)
            {
                errs.Add("чок: " + e.Message);
            }

            // балка юқорисининг отметкаси
            try
            {
                Spot(doc, v, cb, G);
            }
            catch (Exception e)
            {
                errs.Add("отметка: " + e.Message);
            }
        }

        /// <summary>Тугун ўқига энг яқин таянч элементи (балка ёки устун), тугун балкасидан ташқари.</summary>
        private static Element Support(Document doc, View v, BoundingBoxXYZ cb, Geo g)
        {
            // Distance is measured only along the crop box's local X, between the node origin and
            // each candidate's bounding-box centre. Only elements visible in the view count, and
            // elements without a bounding box are skipped.
            Transform ti = cb.Transform.Inverse;
            double wx = ti.OfPoint(g.O).X;
            Element res = null;
            double md = double.MaxValue;
            foreach (Element e in new FilteredElementCollector(doc, v.Id)
                         .WherePasses(new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_StructuralFraming), new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns))).WhereElementIsNotElementType())
            {
                // The node beam itself is excluded so that the nearest other member is returned;
                // null means no other framing or column is in the view.
                if (e.Id == g.Beam.Id) continue;
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b == null) continue;
                double d = Math.Abs(ti.OfPoint((b.Min + b.Max) / 2).X - wx);
                if (d < md) { md = d; res = e; }
            }
            return res;
        }

        /// <summary>Балканинг юқори юзига отметка: кесим кути чеккасига яқин нуқтада.</summary>
        private static void Spot(Document doc, View v, BoundingBoxXYZ cb, Geo g)
        {
            // Spot elevation types are ordered so the preferred name comes first. Any
            // spot-elevation style type is accepted otherwise, and null leaves the default type.
            SpotDimensionType sd = new FilteredElementCollector(doc).OfClass(typeof(SpotDimensionType)).Cast<SpotDimensionType>()
                .Where(x => x.StyleType == DimensionStyleType.SpotElevation)
                .OrderBy(x => x.Name == "ADSK_Стрелка_Проектная_Вверх" ? 0 : 1).FirstOrDefault();
            Transform T = cb.Transform;
            Line l = (g.Beam.Location as LocationCurve)?.Curve as Line;
            if (l == null)
            {
                return;
            }
            Transform ti = T.Inverse;
            XYZ a0 = ti.OfPoint(l.GetEndPoint(0));
            XYZ a1 = ti.OfPoint(l.GetEndPoint(1));
            // A beam running along the view depth has equal crop X at both ends, and the
            // interpolation below would divide by zero, so no spot is placed.
            if (Math.Abs(a1.X - a0.X) < 1e-6) return;
            // tt is the fraction along the beam line where crop X reaches the lesser of 60 mm
            // inside the right crop edge and 20 mm short of the beam's right end. With ends at
            // crop X 0 and 1000 mm and crop max 300 mm, this gives min(240, 980) / 1000 = 0.24.
            double tt = (Math.Min(cb.Max.X - 60 * Ft, Math.Max(a0.X, a1.X) - 20 * Ft) - a0.X) / (a1.X - a0.X);
            XYZ M = l.GetEndPoint(0) + (l.GetEndPoint(1) - l.GetEndPoint(0)) * tt;
            Reference refV = null;
            XYZ projPt = null;
            // References must be computed for the top face to be usable by a spot elevation, and
            // passing the view returns view-specific geometry.
            Options op = new Options { ComputeReferences = true, View = v };
            foreach (GeometryObject gobj in g.Beam.get_Geometry(op))
            {
                Transform gt = Transform.Identity;
                IEnumerable<GeometryObject> objs;
                bool inst = false;
                // Geometry of instance families comes in symbol coordinates, so gt carries the
                // instance transform for testing normals and heights in model space.
                if (gobj is GeometryInstance gi)
                {
                    gt = gi.Transform;
                    objs = gi.GetSymbolGeometry();
                    inst = true;
                }
                else
                {
                    objs = new[] { gobj };
                }
                foreach (GeometryObject on in objs)
                {
                    if (!(on is Solid so) || so.Volume <= 0)
                    {
                        continue;
                    }
                    // энг юқоридаги горизонтал юза
                    PlanarFace pf = so.Faces.OfType<PlanarFace>()
                        .Where(x => x.Reference != null && gt.OfVector(x.FaceNormal).Z > 0.99)
                        .OrderByDescending(x => gt.OfPoint(x.Origin).Z).FirstOrDefault();
                    if (pf == null) continue;
                    // The point M is mapped back into symbol space to project onto the face; a
                    // null result means M lies outside that face and the next solid is tried.
                    IntersectionResult ir = pf.Project(gt.Inverse.OfPoint(M));
                    if (ir == null) continue;
                    string ls = pf.Reference.ConvertToStableRepresentation(doc);
                    // A face reference taken from symbol geometry is turned into an instance
                    // reference by prefixing the beam's UniqueId and ":0:INSTANCE:" to its stable
                    // string, unless it already is one.
                    refV = inst && !ls.Contains(":INSTANCE:") ? Reference.ParseFromStableRepresentation(doc, g.Beam.UniqueId + ":0:INSTANCE:" + ls) : pf.Reference;
                    projPt = gt.OfPoint(ir.XYZPoint);
                    break;
                }
                if (refV != null) break;
            }
            if (refV == null)
            {
                return;
            }
            XYZ rd = v.RightDirection;
            // The spot uses a short 8 mm bend and a 150 mm leader end along the view's right
            // direction, with the text anchored at the projected point.
            SpotDimension sp = doc.Create.NewSpotElevation(v, refV, projPt, projPt + rd * 8 / 304.8, projPt + rd * 150 / 304.8, projPt, true);
            if (sd != null)
            {
                sp.ChangeTypeId(sd.Id);
            }
            doc.Regenerate();
            // After regeneration, a spot with no bounding box in the view is deleted rather than
            // left as an invisible element.
            if (sp.get_BoundingBox(v) == null) doc.Delete(sp.Id);
        }

        /// <summary>Кесим кути чегарасидан чиқадиган балка ва устунларга «Линейный обрыв» узилиш чизиқлари.</summary>
        private static void Breaks(Document doc, View v, BoundingBoxXYZ cb)
        {
            // If the break-line family type is absent, the view simply gets no break lines.
            FamilySymbol sym = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == "ADSK_ЭУ_Узел_Линии разрыва" && s.Name == "Линейный обрыв");
            if (sym == null) return;
            if (!sym.IsActive) sym.Activate();
            Transform T = cb.Transform;
            Transform ti = T.Inverse;
            double xl = cb.Min.X, xr = cb.Max.X, yb = cb.Min.Y, yt = cb.Max.Y;
            double gap = 15.0 / 304.8;
            // W maps a crop-local point to model space and drops it onto the view plane through
            // the view origin, because detail lines must lie in the view plane.
            Func<XYZ, XYZ> W = q =>
            {
                XYZ a = T.OfPoint(q);
                XYZ vd = v.ViewDirection;
                return a - vd * (a - v.Origin).DotProduct(vd);
            };
            // (0 = чап, 1 = ўнг, 2 = паст; бошланиш, охир)
            List<Tuple<int, double, double>> segs = new List<Tuple<int, double, double>>();
            foreach (Element e in new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType())
            {
                Line l = (e.Location as LocationCurve)?.Curve as Line;
                if (l == null) continue;
                XYZ a = ti.OfPoint(l.GetEndPoint(0)), b = ti.OfPoint(l.GetEndPoint(1));
                // Only beams running mostly across the view, with crop-local direction X component
                // of at least 0.7, can cross the left or right crop edges.
                if (Math.Abs((b - a).Normalize().X) < 0.7) continue;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                // The beam's vertical band runs from its higher endpoint down by its bounding-box
                // height; beams wholly above or below the crop are skipped.
                double h = bb.Max.Z - bb.Min.Z;
                double rt = Math.Max(a.Y, b.Y);
                double rb = rt - h;
                if (rt < yb || rb > yt) continue;
                // A beam crossing the left edge adds a side 0 segment, and one crossing the right
                // edge adds side 1. A beam spanning the whole crop adds both. The band is clipped
                // to the crop height.
                if (Math.Min(a.X, b.X) < xl) segs.Add(Tuple.Create(0, Math.Max(rb, yb), Math.Min(rt, yt)));
                if (Math.Max(a.X, b.X) > xr) segs.Add(Tuple.Create(1, Math.Max(rb, yb), Math.Min(rt, yt)));
            }
            foreach (Element e in new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ wbb = e.get_BoundingBox(null);
                double x0 = 1e9, x1 = -1e9, y0 = 1e9, y1 = -1e9;
                foreach (double x in new[] { wbb.Min.X, wbb.Max.X })
                {
                    foreach (double y in new[] { wbb.Min.Y, wbb.Max.Y })
                    {
                        foreach (double z in new[] { wbb.Min.Z, wbb.Max.Z })
                        {
                            XYZ q = ti.OfPoint(new XYZ(x, y, z));
                            x0 = Math.Min(x0, q.X);
                            x1 = Math.Max(x1, q.X);
                            y0 = Math.Min(y0, q.Y);
                            y1 = Math.Max(y1, q.Y);
                        }
                    }
                }
                // Columns are tested by their projected bounding box. Only those overlapping the
                // crop and extending below its bottom edge add a side 2 segment, clipped to the
                // crop width.
                if (x1 < xl || x0 > xr || y1 < yb || y0 > yt) continue;
                if (y0 < yb) segs.Add(Tuple.Create(2, Math.Max(x0, xl), Math.Min(x1, xr)));
            }
            foreach (var grp in segs.GroupBy(s => s.Item1))
            {
                List<double[]> merged = new List<double[]>();
                // Segments on the same side are merged when one starts within 20 mm of the
                // previous end. For example, [0,100], [110,200] and [300,400] mm become [0,200]
                // and [300,400], and the gap then widens them to [−15,215] and [285,415].
                foreach (var s in grp.OrderBy(s => s.Item2))
                {
                    if (merged.Count > 0 && s.Item2 <= merged.Last()[1] + 20.0 / 304.8)
                    {
                        merged.Last()[1] = Math.Max(merged.Last()[1], s.Item3);
                    }
                    else
                    {
                        merged.Add(new[] { s.Item2, s.Item3 });
                    }
                }
                foreach (double[] m in merged)
                {
                    double a = m[0] - gap, b = m[1] + gap;
                    XYZ p0, p1;
                    // Each line is set 3 mm inside its crop edge. The right and bottom sides swap
                    // their end points relative to the left side, which reverses the line
                    // direction used to place the break family.
                    if (grp.Key == 0) { p0 = new XYZ(xl + 3 / 304.8, a, 0); p1 = new XYZ(xl + 3 / 304.8, b, 0); }
                    else if (grp.Key == 1) { p0 = new XYZ(xr - 3 / 304.8, b, 0); p1 = new XYZ(xr - 3 / 304.8, a, 0); }
                    else { p0 = new XYZ(b, yb + 3 / 304.8, 0); p1 = new XYZ(a, yb + 3 / 304.8, 0); }
                    FamilyInstance fo = doc.Create.NewFamilyInstance(Line.CreateBound(W(p0), W(p1)), sym, v);
                    Parameter d = fo.LookupParameter("Глубина маскировки");
                    // The masking depth is set to 3 mm only when the family exposes a writable
                    // parameter of that name.
                    if (d != null && !d.IsReadOnly) d.Set(3 / 304.8);
                }
            }
        }

        private static Reference RefLine(Document doc, View v, GraphicsStyle gs, XYZ a, XYZ b)
        {
            // Dimensions need references, so a short detail line is drawn and its curve reference
            // returned; the detail line remains in the view.
            DetailCurve dc = doc.Create.NewDetailCurve(v, Line.CreateBound(a, b));
            if (gs != null)
            {
                dc.LineStyle = gs;
            }
            return dc.GeometryCurve.Reference;
        }

        /// <summary>Ўлчам таянч чизиқлари учун оқ ранг линия услуби.</summary>
        private static GraphicsStyle RefStyle(Document doc)
        {
            Category gr = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            Category sc = null;
            // The subcategory is looked up by name and created only once, with a white colour and
            // line weight 1, so repeated runs reuse the same style.
            foreach (Category c in gr.SubCategories)
            {
                if (c.Name == "PelraRel_Опорная")
                {
                    sc = c;
                    break;
                }
            }
            if (sc == null)
            {
                sc = doc.Settings.Categories.NewSubcategory(gr, "PelraRel_Опорная");
                sc.LineColor = new Color(255, 255, 255);
                sc.SetLineWeight(1, GraphicsStyleType.Projection);
            }
            return sc.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        private static ElementId TagType(Document doc, BuiltInCategory cat, string key)
        {
            // Tag types are filtered by category and name fragment, then ranked by a score. A name
            // containing "/" or starting with the given prefix scores 0 (otherwise 2), and a
            // family name not ending in "_3мм" adds 1. The lowest score wins, and if nothing
            // matches the category's default type is used.
            FamilySymbol s = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && s.Category.Id.Value == (long)cat && s.Name.Contains(key))
                .OrderBy(s => (s.Name.Contains("/") || s.Name.StartsWith("ADSK_Наименование_Полка") ? 0 : 2) + (!s.FamilyName.EndsWith("_3мм") ? 1 : 0)).FirstOrDefault();
            return s != null ? s.Id : doc.GetDefaultFamilyTypeId(new ElementId(cat)) ?? ElementId.InvalidElementId;
        }

        private static TextNoteType TextType(Document doc)
        {
            List<TextNoteType> all = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            // The named style is preferred; otherwise the first text type is used, and First
            // throws when the document has no text note types at all.
            return all.FirstOrDefault(t => t.Name == "ADSK_Основной текст_2.5") ?? all.First();
        }

        // ================= Авто-форматка =================

        /// <summary>Кўринишларни асосий ёзувли варақларга жойлайди (ҳар варақда 6 тагача) ва изоҳ қўшади.</summary>
        private static ViewSheet MakeSheets(Document doc, List<View> views, List<string> errs)
        {
            // Title blocks are ranked so that a matching family with "Форма 3" in the type name
            // comes first, then any type of that family, then any title block. Null creates sheets
            // without one.
            FamilySymbol tb = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName.Contains("ADSK_ОсновнаяНадпись") && s.Name.Contains("Форма 3") ? 0 : s.FamilyName.Contains("ADSK_ОсновнаяНадпись") ? 1 : 2).FirstOrDefault();
            // ttid is null until the first viewport is placed, then holds the found viewport type
            // or InvalidElementId, so the type search runs only once.
            ElementId ttid = null;
            // Existing sheet numbers are collected so that generated numbers never clash with
            // sheets already in the project.
            HashSet<string> used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber));
            // кўринишлардаги ревизия булутларини яшириш
            foreach (View v in views)
            {
                try
                {
                    ICollection<ElementId> rc = new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_RevisionClouds).ToElementIds();
                    // Revision clouds in each view are hidden; a failure for one view is ignored
                    // and does not stop the others.
                    if (rc.Count > 0) v.HideElements(rc);
                }
                catch
                {
                }
            }
            ViewSheet first = null;
            int cellsPerSheet = 6;
            int done = 0;
            int n = 1;
            while (done < views.Count)
            {
                ViewSheet sheet = ViewSheet.Create(doc, tb != null ? tb.Id : ElementId.InvalidElementId);
                string num = "КМ-У" + n;
                // Numbering skips taken numbers and keeps counting from there. If the first two
                // numbers are taken, the first new sheet gets n = 3 and the next sheet starts
                // checking from 4.
                while (used.Contains(num))
                {
                    num = "КМ-У" + (++n);
                }
                used.Add(num);
                sheet.SheetNumber = num;
                n++;
                sheet.Name = Lang.Pick("Узлы шарнирного примыкания балок (серия 2.440-2)", "Узлы шарнирного примыкания балок (серия 2.440-2)");
                if (first == null) first = sheet;
                // Regeneration gives the new title block a bounding box. Its size and origin in
                // millimetres define the layout, with 420 × 297 mm at the origin used when no
                // title block is found.
                doc.Regenerate();
                double x0 = 0, y0 = 0, tw = 420, th = 297;
                BoundingBoxXYZ sb = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfType<FamilyInstance>().FirstOrDefault()?.get_BoundingBox(sheet);
                if (sb != null)
                {
                    x0 = sb.Min.X / (1.0 / 304.8);
                    y0 = sb.Min.Y / (1.0 / 304.8);
                    tw = (sb.Max.X - sb.Min.X) / (1.0 / 304.8);
                    th = (sb.Max.Y - sb.Min.Y) / (1.0 / 304.8);
                }
                // 3 устун x 2 қатор катаклар
                double[] cx = new[] { x0 + tw * 0.235, x0 + tw * 0.53, x0 + tw * 0.82 };
                double[] cy = new[] { y0 + th * 0.76, y0 + th * 0.42 };
                // done counts views across all sheets, so each sheet takes up to six views and the
                // last sheet may be partly filled.
                for (int i = 0; i < cellsPerSheet && done < views.Count; i++, done++)
                {
                    View v = views[done];
                    try
                    {
                        Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, new XYZ(cx[i % 3] * (1.0 / 304.8), cy[i / 3] * (1.0 / 304.8), 0));
                        if (ttid == null)
                        {
                            ttid = vp.GetValidTypes().Select(doc.GetElement).FirstOrDefault(t => t.Name == "Сечение_Номер вида_Масштаб")?.Id ?? ElementId.InvalidElementId;
                        }
                        if (ttid != ElementId.InvalidElementId) vp.ChangeTypeId(ttid);
                        try
                        {
                            // Detail numbers run continuously across sheets (done + 1); a failure
                            // to set one is ignored.
                            vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set((done + 1).ToString());
                        }
                        catch
                        {
                        }
                        // сарлавҳани кўриниш устига ўртага жойлаш
                        doc.Regenerate();
                        Outline o2 = vp.GetBoxOutline();
                        double vh = o2.MaximumPoint.Y - o2.MinimumPoint.Y;
                        double vw = o2.MaximumPoint.X - o2.MinimumPoint.X;
                        // The title label is centred over the viewport outline and raised 4 mm
                        // above its top. A negative offset is clamped to 0 when the label is wider
                        // than the view.
                        vp.LabelOffset = new XYZ(Math.Max(0, (vw - vp.LabelLineLength) / 2), vh + 4 / 304.8, 0);
                    }
                    catch (Exception e)
                    {
                        errs.Add(v.Name + " → лист: " + e.Message);
                    }
                }
                // варақ изоҳлари
                TextNote.Create(doc, sheet.Id, new XYZ((x0 + 25) * (1.0 / 304.8), (y0 + 50) * (1.0 / 304.8), 0),
                    "Примечания:\r" +
                    "1. Узлы шарнирного примыкания балок по серии 2.440-2 вып.1, узлы 20–25.\r" +
                    "2. Болты нормальной точности кл. 5.8 по ГОСТ 7798-70. Отверстия на 2 мм больше диаметра болта.\r" +
                    "3. Рёбра приварить к стенке балки / к колонне двусторонними швами (kf=5 мм — рёбра −8, kf=6 мм — рёбра −10).\r" +
                    "4. Сварка — электродами Э42А по ГОСТ 9467-75.", TextType(doc).Id);
            }
            // The first sheet created is returned so that Run can open it; the result is null only
            // when views is empty.
            return first;
        }
    }
}
