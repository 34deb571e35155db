/*
 * Places Revit dimension strings across the grids of the active view, and across levels too in
 * section-type views. Execute checks the view and calls Collect, which projects each visible datum
 * into the view's right/up/depth frame and buckets the straight ones by kind and on-screen
 * direction. It then lets the user pick a linear dimension type and options, and Place draws
 * overall and/or chained dimensions for every usable group inside one transaction. RunForAgent
 * follows the same Collect and Place path, taking its options as arguments instead of from the
 * form. Each dimension is attempted in its own subtransaction, so a failure is rolled back and
 * counted without undoing the others.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.OqOlchash.Forms;
using PelraRel._09_Arxitektura.OqOlchash.Models;
using PelraRel.Core.Feedback;
using PelraRel.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using StartWin = System.Windows.Forms;

namespace PelraRel._09_Arxitektura.OqOlchash.Commands
{
    /// <summary>
    /// Manual mode is needed because Place opens and commits its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class OqOlchashCommand : IExternalCommand
    {
        private const string Title = "PelraRel - Ўқларни ўлчаш";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;
                View view = doc.ActiveView;
                bool isPlan = view is ViewPlan;
                bool isSection = view is ViewSection;
                // For a null view both isPlan and isSection are false, so this check also refuses
                // null; view templates are refused too.
                if (view == null || view.IsTemplate || (!isPlan && !isSection))
                {
                    LTaskDialog.Show(Title, Lang.Pick("План, кесим ёки фасад кўринишини очинг.",
                        "Откройте вид в плане, разрез или фасад."));
                    return Result.Cancelled;
                }

                // A direction with a single datum has nothing to measure between, so groups under
                // two items are dropped; frame and skippedArc come from the same pass and are
                // reused by Place and the messages.
                List<DatumGroup> found = Collect(doc, view, isSection, out ViewFrame frame, out int skippedArc).Values
                    .Where(x => x.Items.Count >= 2).ToList();
                if (found.Count == 0)
                {
                    string nothing = isPlan
                        ? Lang.Pick("Бу планда бир йўналишдаги камида 2 та тўғри ўқ топилмади.",
                            "На этом плане не найдено хотя бы 2 прямых осей одного направления.")
                        : Lang.Pick("Бу кўринишда камида 2 та ўқ ёки 2 та сатҳ кўринмаяпти.",
                            "На этом виде не видно хотя бы 2 осей или 2 уровней.");
                    LTaskDialog.Show(Title, nothing + (skippedArc > 0
                        ? Lang.Pick("\n(Ёй шаклидаги ўқлар: ", "\n(Дуговые оси: ") + skippedArc + Lang.Pick(" — ўтказилди)", " — пропущены)")
                        : string.Empty));
                    return Result.Cancelled;
                }

                ElementId defaultTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
                List<DimTypeOption> dimTypes = new List<DimTypeOption>();
                int selectedType = 0;
                foreach (DimensionType t in new FilteredElementCollector(doc).OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .Where(t => t.StyleType == DimensionStyleType.Linear && !string.IsNullOrWhiteSpace(t.Name))
                    .OrderBy(t => t.Name))
                {
                    // selectedType ends as the list index of the document's default linear type so
                    // the form can preselect it; it stays 0, the first type by name, when that
                    // default is not among the listed types.
                    if (defaultTypeId != null && t.Id == defaultTypeId) selectedType = dimTypes.Count;
                    dimTypes.Add(new DimTypeOption { Name = t.Name, Tag = t.Id });
                }

                // Counts are taken after Collect's de-duplication, so datums sharing an offset are
                // counted once.
                int total = found.Where(x => !x.IsLevel).Sum(x => x.Items.Count);
                int totalLevels = found.Where(x => x.IsLevel).Sum(x => x.Items.Count);
                bool hasLevels = totalLevels > 0;
                OqOlchashSettings settings;
                using (OqOlchashForm form = new OqOlchashForm(
                    Lang.Pick("Топилган ўқлар: ", "Найдено осей: ") + total + (isSection ? Lang.Pick(", сатҳлар: ", ", уровней: ") + totalLevels : string.Empty)
                        + Lang.Pick(" та, йўналишлар: ", " шт., направлений: ") + found.Count + "."
                        + (skippedArc > 0 ? Lang.Pick("  Ёй ўқлар ўтказилади: ", "  Дуговые оси пропускаются: ") + skippedArc : string.Empty),
                    dimTypes, selectedType, isSection, hasLevels))
                {
                    if (form.ShowDialog() != StartWin.DialogResult.OK) return Result.Cancelled;
                    settings = form.Settings;
                }

                // Each group holds only grids or only levels, so these switches remove whole
                // groups; clearing both empties the list and the next check stops.
                if (!settings.Grids)
                {
                    found = found.Where(x => x.IsLevel).ToList();
                }
                if (!settings.Levels)
                {
                    found = found.Where(x => !x.IsLevel).ToList();
                }
                if (found.Count == 0)
                {
                    LTaskDialog.Show(Title, Lang.Pick("Ўлчанадиган элемент танланмади.", "Не выбрано, что образмеривать."));
                    return Result.Cancelled;
                }

                // created and failed count dimension strings, not datums.
                Place(doc, view, frame, found, settings, out int created, out int failed);

                System.Text.StringBuilder done = new System.Text.StringBuilder();
                done.AppendLine(Lang.Pick("Тайёр.", "Готово."));
                done.AppendLine(Lang.Pick("Қўйилган ўлчам занжирлари: ", "Поставлено размерных цепочек: ") + created);
                if (failed > 0) done.AppendLine(Lang.Pick("Қўйиб бўлмади: ", "Не удалось поставить: ") + failed);
                if (skippedArc > 0) done.AppendLine(Lang.Pick("Ёй шаклидаги ўқлар ўтказилди: ", "Пропущено дуговых осей: ") + skippedArc);
                LTaskDialog.Show(Title, done.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// One datum as seen in the view, in its group's axes: S is its perpendicular offset,
        /// TMin..TMax its extent along the group direction, W its mean depth along the view
        /// direction, all in feet.
        /// </summary>
        private sealed class DatumLine
        {
            public DatumPlane Datum;
            public bool IsLevel;
            public double S;
            public double TMin;
            public double TMax;
            public double W;
        }

        /// <summary>
        /// Datums of one kind sharing one on-screen direction; Du, Dv is the unit direction of the
        /// first member, and every member's S and T are measured against it.
        /// </summary>
        private sealed class DatumGroup
        {
            public List<DatumLine> Items = new List<DatumLine>();
            public bool IsLevel;
            public double Du;
            public double Dv;
        }

        /// <summary>
        /// Returns every group keyed by kind and angle, single-item groups included; callers filter
        /// them.
        /// </summary>
        private static Dictionary<string, DatumGroup> Collect(Document doc, View view, bool isSection, out ViewFrame frame, out int skippedArc)
        {
            frame = new ViewFrame
            {
                O = view.Origin,
                R = view.RightDirection.Normalize(),
                U = view.UpDirection.Normalize(),
                D = view.ViewDirection.Normalize()
            };
            List<DatumPlane> elements = new List<DatumPlane>();
            // A collector bound to the view id returns only elements visible in that view; levels
            // are gathered only for section-type views.
            elements.AddRange(new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).Cast<DatumPlane>());
            if (isSection)
            {
                elements.AddRange(new FilteredElementCollector(doc, view.Id).OfClass(typeof(Level)).Cast<DatumPlane>());
            }
            Dictionary<string, DatumGroup> groups = new Dictionary<string, DatumGroup>();
            skippedArc = 0;

            foreach (DatumPlane datum in elements)
            {
                bool isLvl = datum is Level;
                // A null line means no straight line was found in the view; for grids this is
                // counted as an arc, for levels it is skipped silently.
                Line onScreen = LineInView(datum, view);
                if (onScreen == null)
                {
                    if (!isLvl) skippedArc++;
                    continue;
                }
                frame.ToUvw(onScreen.GetEndPoint(0), out double u0, out double v0, out double w0);
                frame.ToUvw(onScreen.GetEndPoint(1), out double u1, out double v1, out double w1);
                double du = u1 - u0;
                double dv = v1 - v0;
                double dlen = Math.Sqrt(du * du + dv * dv);
                // A datum seen end-on collapses to almost zero length in u,v and cannot be
                // dimensioned in this view.
                if (dlen < 1e-6) continue;
                du /= dlen;
                dv /= dlen;
                // Flipping makes the direction point right, or straight up when vertical, so a
                // grid drawn from either end gets the same angle: (0,-1) becomes (0,1) and
                // (-0.6,0.8) becomes (0.6,-0.8).
                if (du < -1e-9 || (Math.Abs(du) <= 1e-9 && dv < 0))
                {
                    du = -du;
                    dv = -dv;
                }

                // Angles lie in (-90, 90] and are rounded to 0.1°, so nearly parallel lines share
                // a group; direction (0,1) gives atan2 of 90 and key "G90.0". The invariant
                // culture keeps the decimal point the same in every locale.
                string key = (isLvl ? "L" : "G") + Math.Round(Math.Atan2(dv, du) * 180.0 / Math.PI, 1)
                    .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                if (!groups.TryGetValue(key, out DatumGroup g))
                {
                    g = new DatumGroup { Du = du, Dv = dv, IsLevel = isLvl };
                    groups[key] = g;
                }

                // The normal (-Dv, Du) is the direction turned 90° counterclockwise; S is the
                // midpoint's offset along it, while proj0 and proj1 place the endpoints along the
                // direction.
                double nu = -g.Dv;
                double nv = g.Du;
                double proj0 = u0 * g.Du + v0 * g.Dv;
                double proj1 = u1 * g.Du + v1 * g.Dv;
                g.Items.Add(new DatumLine
                {
                    Datum = datum,
                    IsLevel = isLvl,
                    S = (u0 * nu + v0 * nv + (u1 * nu + v1 * nv)) * 0.5,
                    TMin = Math.Min(proj0, proj1),
                    TMax = Math.Max(proj0, proj1),
                    W = (w0 + w1) * 0.5
                });
            }

            // Datums at the same offset would give a zero-length segment, so after sorting by S an
            // item is kept only if it lies more than 1e-4 ft from the last kept one; the first in
            // sort order wins.
            foreach (DatumGroup g in groups.Values)
            {
                var byOffset = new List<DatumLine>();
                foreach (DatumLine ln in g.Items.OrderBy(x => x.S))
                {
                    if (byOffset.Count == 0 || Math.Abs(ln.S - byOffset[byOffset.Count - 1].S) > 1e-4)
                    {
                        byOffset.Add(ln);
                    }
                }
                g.Items = byOffset;
            }
            return groups;
        }

        private static void Place(Document doc, View view, ViewFrame frame, List<DatumGroup> usable,
            OqOlchashSettings s, out int created, out int failed)
        {
            DimensionType type = null;
            // If no type was chosen or its id no longer resolves, type stays null and the overload
            // without a type is used.
            if (s.DimType != null && s.DimType.Tag is ElementId id) type = doc.GetElement(id) as DimensionType;

            // Paper millimetres become model feet by multiplying by the view scale and dividing by
            // 304.8 mm per foot: 10 mm at 1:100 is 1000 mm, about 3.28 ft. Max guards a scale
            // below 1.
            double scale = Math.Max(1, view.Scale);
            double offset = s.OffsetMm * scale / 304.8;
            double gap = s.GapMm * scale / 304.8;
            // Dimension lines overshoot the outermost datums by 2 mm on paper at each end.
            double extend = 2 * scale / 304.8;
            created = 0;
            failed = 0;

            using (Transaction t = new Transaction(doc, "PelraRel — Ўқларни ўлчаш"))
            {
                t.Start();
                foreach (DatumGroup g in usable)
                {
                    List<DatumLine> items = g.Items.OrderBy(x => x.S).ToList();
                    double w = items[0].W;
                    double minS = items.First().S;
                    double maxS = items.Last().S;
                    // lateralMin is the lowest of the far ends and lateralMax the highest of the
                    // near ends, so when the lines overlap both lie in the range every line
                    // covers; for spans 0..100 and 5..90, lateralMin is 90 and lateralMax is 5.
                    double lateralMin = items.Min(x => x.TMax);
                    double lateralMax = items.Max(x => x.TMin);

                    var sides = new List<Tuple<double, double>>();
                    // Each side is a base position along the direction plus a sign pointing
                    // inward: End steps back from lateralMin, Start steps forward from lateralMax.
                    if (s.Side == OqSide.End || s.Side == OqSide.Both) sides.Add(Tuple.Create(lateralMin, -1.0));
                    if (s.Side == OqSide.Start || s.Side == OqSide.Both) sides.Add(Tuple.Create(lateralMax, 1.0));

                    foreach (Tuple<double, double> sd in sides)
                    {
                        double line = sd.Item1;
                        double perp = sd.Item2;
                        double first = line + perp * offset;
                        // With an overall dimension the chain sits one gap further in so the two
                        // don't overlap; without it the chain takes the overall's position.
                        double second = s.Overall ? line + perp * (offset + gap) : line + perp * offset;

                        if (s.Overall)
                        {
                            var pair = new List<DatumLine> { items.First(), items.Last() };
                            if (TryCreate(doc, view, MakeLine(frame, g, first, minS - extend, maxS + extend, w), pair, type)) created++;
                            else failed++;
                        }
                        // With exactly two datums a chain would repeat the overall dimension, so
                        // it is skipped then.
                        if (s.Chain && (items.Count > 2 || !s.Overall))
                        {
                            if (TryCreate(doc, view, MakeLine(frame, g, second, minS - extend, maxS + extend, w), items, type)) created++;
                            else failed++;
                        }
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Builds the settings itself: levels count only in section-type views and only when levels
        /// is true, any side other than "start" or "both" means End, a non-positive offset becomes
        /// 10 mm, the gap is fixed at 8 mm, and no dimension type is passed. Returns true only when
        /// at least one dimension was created.
        /// </summary>
        public static bool RunForAgent(Document doc, View view, bool chain, bool overall, bool levels, string side, double offsetMm, out string result)
        {
            bool isPlan = view is ViewPlan;
            bool isSection = view is ViewSection;
            if (view == null || view.IsTemplate || (!isPlan && !isSection))
            {
                result = "актив кўриниш план, кесим ёки фасад эмас — ўшани очинг";
                return false;
            }
            ViewFrame frame;
            List<DatumGroup> usable = Collect(doc, view, isSection, out frame, out int sk).Values
                .Where(x => x.Items.Count >= 2 && (!x.IsLevel || (levels && isSection))).ToList();
            if (usable.Count == 0)
            {
                result = "кўринишда бир йўналишдаги камида 2 та тўғри ўқ (ёки сатҳ) йўқ";
                return false;
            }
            var s = new OqOlchashSettings
            {
                Chain = chain,
                Overall = overall,
                Grids = true,
                Levels = levels,
                Side = side == "start" ? OqSide.Start : (side == "both" ? OqSide.Both : OqSide.End),
                OffsetMm = offsetMm > 0 ? offsetMm : 10,
                GapMm = 8
            };
            Place(doc, view, frame, usable, s, out int created, out int failed);
            result = "«" + view.Name + "»: " + created + " та ўлчам занжири" +
                     (failed > 0 ? ", " + failed + " таси қўйилмади" : "") + (sk > 0 ? ", ёй ўқлар ўтказилди: " + sk : "");
            return created > 0;
        }

        /// <summary>
        /// Builds a segment perpendicular to the group's direction at position t along it, running
        /// from offset s0 to s1 at depth w, then maps both ends back to model points through the
        /// frame.
        /// </summary>
        private static Line MakeLine(ViewFrame f, DatumGroup g, double t, double s0, double s1, double w)
        {
            double nu = -g.Dv;
            double nv = g.Du;
            XYZ a = f.FromUvw(g.Du * t + nu * s0, g.Dv * t + nv * s0, w);
            XYZ b = f.FromUvw(g.Du * t + nu * s1, g.Dv * t + nv * s1, w);
            return Line.CreateBound(a, b);
        }

        /// <summary>
        /// Plain element references are tried first; only groups that contain levels get a second
        /// attempt with each level's plane reference.
        /// </summary>
        private static bool TryCreate(Document doc, View view, Line line, List<DatumLine> items, DimensionType type)
        {
            if (TryCreate(doc, view, line, BuildRefs(items, false), type)) return true;
            if (items.Any(x => x.IsLevel) && TryCreate(doc, view, line, BuildRefs(items, true), type)) return true;
            return false;
        }

        private static ReferenceArray BuildRefs(List<DatumLine> items, bool levelPlaneRef)
        {
            var refs = new ReferenceArray();
            foreach (DatumLine item in items)
            {
                Level level = item.Datum as Level;
                Reference r = null;
                if (levelPlaneRef && level != null)
                {
                    // A level whose plane reference cannot be obtained falls back to a reference
                    // to the element itself.
                    try { r = level.GetPlaneReference(); } catch { r = null; }
                }
                refs.Append(r ?? new Reference(item.Datum));
            }
            return refs;
        }

        /// <summary>
        /// The subtransaction lets a null or failed dimension be undone alone while earlier
        /// dimensions stay in the outer transaction; every exception becomes false.
        /// </summary>
        private static bool TryCreate(Document doc, View view, Line line, ReferenceArray refs, DimensionType type)
        {
            SubTransaction st = null;
            try
            {
                st = new SubTransaction(doc);
                st.Start();
                Dimension d = type != null
                    ? doc.Create.NewDimension(view, line, refs, type)
                    : doc.Create.NewDimension(view, line, refs);
                if (d == null)
                {
                    st.RollBack();
                    return false;
                }
                st.Commit();
                return true;
            }
            catch
            {
                // The rollback is itself guarded so that a failure while undoing still returns
                // false.
                try { if (st != null && st.HasStarted()) st.RollBack(); } catch { }
                return false;
            }
            finally
            {
                if (st != null) st.Dispose();
            }
        }

        /// <summary>
        /// View-specific extents are tried before model extents, and the first curve found decides:
        /// a non-line gives null at once without trying the next extent. If neither yields curves,
        /// a grid falls back to its model curve and a level gives null.
        /// </summary>
        private static Line LineInView(DatumPlane g, View view)
        {
            foreach (DatumExtentType ext in new[] { DatumExtentType.ViewSpecific, DatumExtentType.Model })
            {
                try
                {
                    System.Collections.Generic.IList<Curve> curves = g.GetCurvesInView(ext, view);
                    if (curves != null && curves.Count > 0)
                    {
                        return curves[0] as Line;
                    }
                }
                catch { }
            }
            if (g is Grid g2)
            {
                return g2.Curve as Line;
            }
            return null;
        }

        /// <summary>
        /// O is the view origin and R, U, D the unit right, up and view directions; ToUvw gives a
        /// point's coordinates along them relative to O, and FromUvw rebuilds a point, inverting
        /// ToUvw when the three axes are perpendicular.
        /// </summary>
        private sealed class ViewFrame
        {
            public XYZ O;
            public XYZ R;
            public XYZ U;
            public XYZ D;

            public void ToUvw(XYZ p, out double u, out double v, out double w)
            {
                XYZ d = p - O;
                u = d.DotProduct(R);
                v = d.DotProduct(U);
                w = d.DotProduct(D);
            }

            public XYZ FromUvw(double u, double v, double w)
            {
                return O + R.Multiply(u) + U.Multiply(v) + D.Multiply(w);
            }
        }
    }
}
