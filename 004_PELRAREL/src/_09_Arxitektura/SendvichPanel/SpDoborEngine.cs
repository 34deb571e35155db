/*
 * Builds sandwich-panel facade trim, support profiles and fastener rows as tagged Generic Model
 * DirectShapes in a Revit document, and builds a schedule that groups them by node. Run groups the
 * supplied panels by wall and keeps only walls on a straight location line. For each kept wall it
 * derives plan geometry, height range and colour code, then places the base, top, opening,
 * fastener and substructure items that the settings switch on; corners are handled afterwards
 * across pairs of walls. Piece and Hat create linear elements and add to Pieces and Meters, while
 * Fix only accumulates hardware totals in _qty until WriteQuantities turns them into geometry-less
 * rows at the end of Run. Set writes only to parameters it can find, so EnsureParams is meant to
 * run before placement, and DeleteOld removes everything carrying the shared ApplicationDataId
 * tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.SendvichPanel
{
    /// <summary>
    /// Узлы фасадных панелей: доборные элементы по узлам фасадов
    /// + ведомость сторонней фурнитуры + спецификация по узлам.
    /// </summary>
    sealed class SpDoborEngine
    {
        readonly Document _doc;
        readonly SpDoborSettings _s;
        /// <summary>
        /// Millimetres to Revit internal feet: 1 mm = 1/304.8 ft. Multiplying by Mm turns mm into
        /// feet, and dividing by Mm turns feet back into mm.
        /// </summary>
        const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Running totals that only Piece and Hat increase; quantity rows from WriteQuantities are
        /// not counted, and nothing in this class resets the totals between runs.
        /// </summary>
        public int Pieces;
        public double Meters;

        #region параметры
        public const string PNode = "PelraRel_Узел";
        public const string PQty = "PelraRel_Количество";
        public const string PUnit = "PelraRel_ЕдИзм";
        public const string PNote = "PelraRel_Примечание";

        /// <summary>
        /// Passes the seven parameter names and spec types, bound to Generic Model, to
        /// SpParams.Ensure. Set later looks up these exact names and quietly skips any it cannot
        /// find, and Add drops schedule columns whose parameter id is invalid.
        /// </summary>
        public void EnsureParams()
        {
            SpParams.Ensure(_doc,
                new[]
                {
                    new KeyValuePair<string, ForgeTypeId>("PelraRel_Обозначение", SpecTypeId.String.Text),
                    new KeyValuePair<string, ForgeTypeId>("PelraRel_Наименование", SpecTypeId.String.Text),
                    new KeyValuePair<string, ForgeTypeId>("PelraRel_Масса", SpecTypeId.Number),
                    new KeyValuePair<string, ForgeTypeId>(PNode, SpecTypeId.String.Text),
                    new KeyValuePair<string, ForgeTypeId>(PQty, SpecTypeId.Number),
                    new KeyValuePair<string, ForgeTypeId>(PUnit, SpecTypeId.String.Text),
                    new KeyValuePair<string, ForgeTypeId>(PNote, SpecTypeId.String.Text),
                },
                new[] { BuiltInCategory.OST_GenericModel });
        }
        #endregion

        public SpDoborEngine(Document doc, SpDoborSettings s)
        {
            _doc = doc;
            _s = s;
        }

        /// <summary>
        /// Every element created here gets the same ApplicationDataId, so this removes trim, hats
        /// and quantity rows together. It returns how many were found, and Delete is not called
        /// when the list is empty.
        /// </summary>
        public int DeleteOld()
        {
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(d => d.ApplicationDataId == "PelraRel.SendvichDobor").Select(d => d.Id).ToList();
            if (ids.Count > 0) _doc.Delete(ids);
            return ids.Count;
        }

        /// <summary>
        /// Per-wall data in feet. P0 and P1 lie at Z=0, D is the unit direction from P0 to P1 and N
        /// is the wall's Orientation. Half is half the wall width, T is the thickest panel and
        /// ZMin/ZMax is the height span of the wall's panels.
        /// </summary>
        sealed class WallInfo
        {
            public Wall Wall;
            public XYZ P0, P1;          // концы линии стены, в плане
            public XYZ D, N;
            public double Len, Half, T;
            public double ZMin, ZMax;
            public string Ral;
            public List<SpPanel> Panels = new List<SpPanel>();
        }

        /// <summary>
        /// U1 and U2 are distances along the wall from P0, clamped to 0..Len. Z1 and Z2 are the
        /// insert's box heights clipped to the wall's panel span.
        /// </summary>
        sealed class Opening
        {
            public double U1, U2, Z1, Z2;
            public string Kind;         // door | gate | window
        }

        /// <summary>
        /// Only panels whose WallId is in wallIds are used. Walls that are missing or have a
        /// non-line location are skipped, so their panels produce nothing. The returned text holds
        /// the number of walls processed.
        /// </summary>
        public string Run(List<SpPanel> modelPanels, ICollection<ElementId> wallIds)
        {
            var walls = new List<WallInfo>();
            foreach (var g in modelPanels.Where(p => wallIds.Contains(p.WallId)).GroupBy(p => p.WallId))
            {
                var w = _doc.GetElement(g.Key) as Wall;
                var lc = w?.Location as LocationCurve;
                if (!(lc?.Curve is Line mc)) continue;
                XYZ a = mc.GetEndPoint(0), b = mc.GetEndPoint(1);
                // T takes the thickest panel on the wall, ZMin/ZMax enclose all of its panels, and
                // both ends are flattened to Z=0 so plan projections ignore the wall's base level.
                var info = new WallInfo
                {
                    Wall = w,
                    P0 = new XYZ(a.X, a.Y, 0),
                    P1 = new XYZ(b.X, b.Y, 0),
                    Half = w.Width / 2,
                    T = g.Max(p => p.ThickMm) * Mm,
                    ZMin = g.Min(p => p.ZMin),
                    ZMax = g.Max(p => p.ZMax),
                    Panels = g.ToList(),
                };
                info.D = (info.P1 - info.P0).Normalize();
                info.Len = info.P0.DistanceTo(info.P1);
                // N is used as "toward the trim face" by every placement below: flashings sit at
                // +N·Half, and supports sit at -N·Half.
                info.N = w.Orientation;
                // RAL: из настроек, иначе самый частый в материалах панелей
                info.Ral = _s.Ral != null
                    ? _s.Ral.Code
                    : g.Select(p => SpRal.CodeInName(p.Material)).Where(x => !string.IsNullOrEmpty(x))
                       .GroupBy(x => x).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault() ?? "";
                // When no settings colour is set and no panel material yields a code, Ral ends up
                // as an empty string and is written into the note as-is.
                walls.Add(info);
            }

            foreach (var w in walls)
            {
                // Thickness is rounded back to whole millimetres to select catalogue sizes; for
                // example, T = 100·Mm gives tMm = 100.
                double tMm = Math.Round(w.T / Mm);
                // Openings are computed even when opening trim is off, because BaseFlashing uses
                // them to leave gaps.
                var openings = Openings(w);
                if (_s.Base) BaseFlashing(w, tMm, openings);
                if (_s.Top) TopFlashing(w, tMm);
                if (_s.Openings) foreach (var o in openings) OpeningTrim(w, tMm, o);
                if (_s.Fasteners) PanelFasteners(w, tMm);
                if (_s.Substructure) Substructure(w, tMm);
            }
            // Corners is run after the loop because it compares every pair of collected walls.
            if (_s.Corners) Corners(walls);

            // This must come last so hardware added for all walls is summed into a single row per
            // node and name.
            WriteQuantities();

            return walls.Count + " девор";
        }

        #region анализ стены: проёмы и примыкания

        List<Opening> Openings(WallInfo w)
        {
            var res = new List<Opening>();
            // The first argument also returns rectangular openings, but those are not
            // FamilyInstances and are discarded by the next check.
            foreach (var id in w.Wall.FindInserts(true, false, false, false))
            {
                if (!(_doc.GetElement(id) is FamilyInstance fi) || fi.Category == null) continue;
                var cat = fi.Category.Id;
                bool door = cat == new ElementId(BuiltInCategory.OST_Doors);
                bool win = cat == new ElementId(BuiltInCategory.OST_Windows);
                if (!door && !win) continue;
                // The insert's model-space box is projected onto the wall line; inserts without a
                // box are skipped.
                var bb = fi.get_BoundingBox(null);
                if (bb == null) continue;
                // The extreme start values make the first corner set both bounds.
                double u1 = double.MaxValue, u2 = double.MinValue;
                foreach (var c in Corners8(bb))
                {
                    double u = (c - w.P0).DotProduct(w.D);
                    u1 = Math.Min(u1, u); u2 = Math.Max(u2, u);
                }
                // The span is clamped to the wall, and anything narrower than 100 mm after
                // clamping is ignored.
                u1 = Math.Max(0, u1); u2 = Math.Min(w.Len, u2);
                if (u2 - u1 < 100.0 / 304.8) continue;
                string name = (fi.Symbol?.FamilyName + " " + fi.Name);
                // A door counts as a gate when it is at least 2.5 m wide (2.5/0.3048 ft) or its
                // family and type name contains the substring. For example, a span of 9 ft ≈ 2743
                // mm is a gate, while a span of 2.8 ft is a door.
                bool gate = door && (u2 - u1 >= 2.5 / 0.3048 || name.IndexOf("ворот", StringComparison.OrdinalIgnoreCase) >= 0);
                res.Add(new Opening
                {
                    U1 = u1, U2 = u2,
                    Z1 = Math.Max(w.ZMin, bb.Min.Z), Z2 = Math.Min(w.ZMax, bb.Max.Z),
                    Kind = gate ? "gate" : door ? "door" : "window",
                });
            }
            // The list keeps insert order; BaseFlashing sorts its own copy.
            return res;
        }

        /// <summary>
        /// Yields the four plan corners of the box, all at Min.Z. Callers only project onto plan
        /// directions, so height does not matter.
        /// </summary>
        static IEnumerable<XYZ> Corners8(BoundingBoxXYZ bb)
        {
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    yield return new XYZ(x, y, bb.Min.Z);
        }
        #endregion

        #region профили по узлам

        /// <summary>Т.3 — под панелями, поверх цоколя; пропуск под проёмами, низ которых у низа стены.</summary>
        void BaseFlashing(WallInfo w, double tMm, List<Opening> openings)
        {
            // Openings whose bottom is within 150 mm of the wall bottom interrupt the base strip.
            // They are sorted by start so runs can be cut left to right.
            var it = SpDobor.Base(tMm);
            var skipped = openings.Where(o => o.Z1 <= w.ZMin + 150.0 / 304.8).OrderBy(o => o.U1).ToList();
            double pos = 0;
            // A zero-width opening placed at Len closes the last run. For example, with Len = 20
            // ft and a door from 5 to 8 ft, the pieces are 0–5 ft and 8–20 ft.
            foreach (var o in skipped.Concat(new[] { new Opening { U1 = w.Len, U2 = w.Len } }))
            {
                // Gaps of 100 mm or less produce no piece and no fixings.
                if (o.U1 - pos > 100.0 / 304.8)
                {
                    // The origin is on the +N wall face at the bottom; leg A points outward along
                    // N and leg B points up.
                    XYZ org = w.P0 + w.D * pos + w.N * w.Half + XYZ.BasisZ * w.ZMin;
                    Piece(it, w.Ral, org, w.D, (o.U1 - pos), w.N, it.LegAMm * Mm, XYZ.BasisZ, it.LegBMm * Mm);
                    // Count includes both ends. A 5 ft run (≈1524 mm) at a 300 mm pitch gives
                    // ceil(5.08)+1 = 7 screws.
                    Fix(it.Node, "Саморез 4,2×16 (или заклёпка 3,2×8), шаг 300 мм", "шт", Count(o.U1 - pos, 300));
                    Fix(it.Node, "Анкер (дюбель) Ø8×80, шаг 600 мм", "шт", Count(o.U1 - pos, 600));
                }
                // Max keeps pos from moving backward when openings overlap or nest.
                pos = Math.Max(pos, o.U2);
            }
        }

        /// <summary>Т.2 — парапет, по крышке сверху.</summary>
        void TopFlashing(WallInfo w, double tMm)
        {
            var it = SpDobor.Top(tMm);
            XYZ org = w.P0 + w.N * w.Half + XYZ.BasisZ * w.ZMax;
            // One full-length piece at the wall top, with legs pointing back toward the wall (-N)
            // and down.
            Piece(it, w.Ral, org, w.D, w.Len, -w.N, it.LegAMm * Mm, -XYZ.BasisZ, it.LegBMm * Mm);
            // Twice the single-row count of Count over the full length is recorded.
            Fix(it.Node, "Саморез 4,2×16 (или заклёпка 3,2×8), шаг 300 мм", "шт", 2 * Count(w.Len, 300));
        }

        /// <summary>Обрамление проёма: 3 профиля + подоконник под окном.</summary>
        void OpeningTrim(WallInfo w, double tMm, Opening o)
        {
            // The profile family depends on the opening kind; the same item is used for both jambs
            // and the head.
            var it = o.Kind == "gate" ? SpDobor.GateSide(tMm) : o.Kind == "door" ? SpDobor.DoorSide(tMm) : SpDobor.WinSide(tMm);
            double hgt = o.Z2 - o.Z1;
            double width = o.U2 - o.U1;
            XYZ sideOff = w.N * w.Half;
            // The jamb at U1 turns its return leg toward -D and the jamb at U2 toward +D, so both
            // legs point away from the opening.
            foreach (bool right in new[] { true, false })
            {
                double u = right ? o.U1 : o.U2;
                XYZ d = right ? -w.D : w.D;
                XYZ org = w.P0 + w.D * u + sideOff + XYZ.BasisZ * o.Z1;
                Piece(it, w.Ral, org, XYZ.BasisZ, hgt, -w.N, it.LegAMm * Mm, d, it.LegBMm * Mm);
            }
            // The head runs along D from U1 across the full width at the opening top Z2.
            XYZ top = w.P0 + w.D * o.U1 + sideOff + XYZ.BasisZ * o.Z2;
            Piece(it, w.Ral, top, w.D, width, -w.N, it.LegAMm * Mm, XYZ.BasisZ, it.LegBMm * Mm);
            // The fixing length is two jambs plus the head, and a window adds its sill width.
            double metersAdd = 2 * hgt + width;
            if (o.Kind == "window")
            {
                var sill = SpDobor.WinSill(tMm);
                // The sill starts 100 mm further out along N than the trim face, at the opening
                // bottom, and its leg B points down.
                XYZ so = w.P0 + w.D * o.U1 + sideOff + w.N * (100.0 / 304.8) + XYZ.BasisZ * o.Z1;
                Piece(sill, w.Ral, so, w.D, width, -w.N, sill.LegAMm * Mm, -XYZ.BasisZ, sill.LegBMm * Mm);
                metersAdd += width;
            }
            Fix(it.Node, "Саморез 4,2×76, шаг не более 500 мм (к раме / каркасу проёма)", "шт", Count(metersAdd, 500));
            Fix(it.Node, "Саморез 4,2×16 (или заклёпка 3,2×8), шаг 300 мм (к панели)", "шт", Count(metersAdd, 300));
            // Feet are converted to mm and then to metres, so tape length equals the trimmed
            // perimeter.
            Fix(it.Node, "Лента уплотнительная (ПСУЛ) по периметру проёма", "п.м", metersAdd / Mm / 1000);
            // One foam can is counted for every started 6 m; for example, 7.5 m gives ceil(1.25) =
            // 2 cans.
            Fix(it.Node, "Пена монтажная", "балл.", Math.Ceiling(metersAdd / Mm / 1000 / 6));
        }

        /// <summary>Угловые доборы T.4 там, где концы двух стен сходятся под углом.</summary>
        void Corners(List<WallInfo> walls)
        {
            // An end tolerance of 1 ft (≈305 mm) lets wall ends that stop short of each other
            // still form a corner.
            const double eps = 1.0;
            for (int a = 0; a < walls.Count; a++)
                for (int b = a + 1; b < walls.Count; b++)
                {
                    var A = walls[a]; var B = walls[b];
                    XYZ corner = null, dirA = null, dirB = null;
                    // All four end pairings are tested, but only the first pair within tolerance
                    // defines the corner.
                    foreach (bool ea in new[] { false, true })
                        foreach (bool eb in new[] { false, true })
                        {
                            XYZ pa = ea ? A.P1 : A.P0, pb = eb ? B.P1 : B.P0;
                            if (pa.DistanceTo(pb) > eps) continue;
                            if (corner == null)
                            {
                                corner = (pa + pb) / 2;
                                // dirA and dirB point from the corner along each wall, away from
                                // the shared end.
                                dirA = ea ? -A.D : A.D;
                                dirB = eb ? -B.D : B.D;
                            }
                        }
                    // Pairs are skipped when they share no end or meet at under 60° or over 120°
                    // (|cos| > 0.5).
                    if (corner == null || Math.Abs(dirA.DotProduct(dirB)) > 0.5) continue;
                    // The corner is outer when wall A leaves the corner against B's normal, i.e. A
                    // lies on B's −N side.
                    bool outer = dirA.DotProduct(B.N) < 0;
                    XYZ org = corner + A.N * A.Half + B.N * B.Half;
                    // Only the common height of both walls is trimmed, and overlaps under 300 mm
                    // are dropped.
                    double z0 = Math.Max(A.ZMin, B.ZMin), z1 = Math.Min(A.ZMax, B.ZMax);
                    if (z1 - z0 < 300.0 / 304.8) continue;
                    // The thicker wall decides the corner profile size; the colour is taken from
                    // wall A.
                    double tMm = Math.Round(Math.Max(A.T, B.T) / Mm);
                    var it = outer ? SpDobor.Outer(tMm) : SpDobor.Inner(tMm);
                    // A vertical piece at the face-offset corner point, with legs along each wall.
                    Piece(it, A.Ral, org + XYZ.BasisZ * z0, XYZ.BasisZ, z1 - z0, dirA, it.LegAMm * Mm, dirB, it.LegBMm * Mm);
                    Fix(it.Node, "Саморез 4,2×16 (или заклёпка 3,2×8), шаг 300 мм", "шт", 2 * Count(z1 - z0, 300));
                }
        }
        #endregion

        #region фурнитура и конструктив по сторонним узлам

        /// <summary>
        /// Counters accumulate across walls and runs and are never reset here. ByColumns and
        /// ByGrids count walls whose supports came from columns or from grids, and Clashes counts
        /// columns too close to the wall plane.
        /// </summary>
        public int ByColumns, ByGrids, Clashes;   // статистика по опорам

        /// <summary>
        /// The column list is filled on the first ColumnSupports call and reused for every later
        /// wall.
        /// </summary>
        List<FamilyInstance> _columns;

        /// <summary>
        /// A histogram of vertical support heights in whole mm against count. It is filled only in
        /// the horizontal-layout branch of Substructure.
        /// </summary>
        public readonly SortedDictionary<int, int> Heights = new SortedDictionary<int, int>();

        /// <summary>Крепление панелей к опорам: винты по 2 шт. на опору + уплотнитель замка.</summary>
        void PanelFasteners(WallInfo w, double tMm)
        {
            // The maximum support spacing for this thickness sets how many supports each panel
            // crosses.
            double span = SpCatalog.MaxSupportSpanMm(tMm);
            int screws = 0;
            // Each panel gets ceil(length/span)+1 supports with 2 screws each; for example, a 6000
            // mm panel at a 2000 mm span gives 4 supports and 8 screws.
            foreach (var p in w.Panels)
                screws += ((int)Math.Ceiling(p.LengthMm / span) + 1) * 2;
            int screwLen = SpDobor.ScrewLength(tMm);
            Fix("Крепление панелей", "Самонарезающий винт Ø5,5×" + screwLen + " с ЭПДМ шайбой (2 шт. на опору, уточнить расчётом)", "шт", screws);
            // Joint sealant equals the total panel length in metres.
            Fix("Крепление панелей", "Уплотнитель замкового соединения (герметик / бутилкаучуковый шнур)", "п.м", w.Panels.Sum(p => p.LengthMm) / 1000);
        }

        /// <summary>Пересечения осей сетки модели с линией стены (позиции по длине стены).</summary>
        List<double> GridCrossings(WallInfo w)
        {
            // Every model grid is tested against this wall, and curved grids are skipped.
            var res = new List<double>();
            foreach (var gr in new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Grid>())
            {
                if (!(gr.Curve is Line l)) continue;
                var o = new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, 0);
                var d = new XYZ(l.GetEndPoint(1).X, l.GetEndPoint(1).Y, 0) - o;
                // Solves P0 + u·D = o + t·d in plan with 2D cross products. denom = D×d, and
                // parallel lines are skipped; the threshold scales with |d| because d is not
                // normalised.
                double denom = w.D.X * d.Y - w.D.Y * d.X;
                if (Math.Abs(denom) < 1e-6 * d.GetLength()) continue;
                var rel = o - w.P0;
                // Because D is a unit vector, u is in feet along the wall; t is the fraction along
                // the grid segment.
                double u = (rel.X * d.Y - rel.Y * d.X) / denom;
                double t = (rel.X * w.D.Y - rel.Y * w.D.X) / denom;
                // A 1% overrun beyond either grid end is accepted.
                if (t < -0.01 || t > 1.01) continue;
                // Crossings up to 50 mm beyond either wall end are kept and then clamped to
                // 0..Len.
                if (u < -50.0 / 304.8 || u > w.Len + 50.0 / 304.8) continue;
                res.Add(Math.Max(0, Math.Min(w.Len, u)));
            }
            res.Sort();
            return res;
        }

        /// <summary>Опорные профили ПХГ: по колоннам / осям сетки либо по швам рядов панелей.</summary>
        void Substructure(WallInfo w, double tMm)
        {
            // A position counts as a panel joint when it lies within 60 mm of any listed edge.
            bool IsJoint(List<double> list, double bs) => list.Any(bt => Math.Abs(bt - bs) < 60.0 / 304.8);
            // Supports sit on the −N face, opposite the face used for flashings.
            XYZ outward = -w.N * w.Half;
            // The default profile height is 50 mm, used for grid supports and horizontal girts.
            double h = 50.0 / 304.8;
            var joints = new List<double>();               // оси по длине: грани панелей поперёк
            var rowJoints = new List<double>();
            int small = 0, large = 0;
            foreach (var p in w.Panels)
            {
                // Panel vertical extent is in mm. along is true when that extent is closer to
                // WidthMm than to LengthMm, meaning the panel lies with its length horizontal.
                double pLen = (p.ZMax - p.ZMin) / Mm;
                bool along = Math.Abs(pLen - p.WidthMm) <= Math.Abs(pLen - p.LengthMm);
                // Only elongated panels (length ≥ 1.5·width) vote on layout; small counts
                // horizontal panels and large counts vertical ones.
                if (p.LengthMm >= 1.5 * p.WidthMm) { if (along) small++; else large++; }
                // The horizontal half-extent around the panel centre gives the positions of its
                // two vertical edges along the wall.
                double uc = (new XYZ(p.Center.X, p.Center.Y, 0) - w.P0).DotProduct(w.D);
                double span = (along ? p.LengthMm : p.WidthMm) * Mm / 2;
                joints.Add(uc - span); joints.Add(uc + span);
                rowJoints.Add(p.ZMin); rowJoints.Add(p.ZMax);
            }
            List<KeyValuePair<double, double>> sup;        // (u, высота профиля)
            // Ties, including no votes at all, take the horizontal-layout branch with vertical
            // supports.
            if (small >= large)
            {
                // горизонтальная раскладка: вертикальные опоры по колоннам; без колонн — по осям сетки
                sup = ColumnSupports(w);
                // Columns take priority; grid crossings are used only when no column qualifies.
                if (sup.Count > 0) ByColumns++;
                else
                {
                    sup = GridCrossings(w).Select(u => new KeyValuePair<double, double>(u, h)).ToList();
                    if (sup.Count > 0) ByGrids++;
                }
                foreach (var su in sup)
                {
                    double u = su.Key;
                    // Heights are keyed by whole millimetres of profile height.
                    int key = (int)Math.Round(su.Value / Mm);
                    Heights[key] = (Heights.TryGetValue(key, out int c) ? c : 0) + 1;
                    // Supports on a panel edge, and not within 60 mm of either wall end, use the
                    // joint profile, which also doubles the tape in SubFix.
                    bool joint = IsJoint(joints, u) && u > 60.0 / 304.8 && u < w.Len - 60.0 / 304.8;
                    var item = joint ? SpDobor.Phg2() : SpDobor.Phg3();
                    XYZ org = w.P0 + w.D * u + outward + XYZ.BasisZ * w.ZMin;
                    // Each vertical hat spans the full wall height, opens along D, and projects
                    // along −N by the column offset.
                    Hat(item, org, XYZ.BasisZ, w.ZMax - w.ZMin, w.D, -w.N, su.Value);
                    SubFix(item, w.ZMax - w.ZMin, joint);
                }
            }
            else
            {
                // вертикальная раскладка: горизонтальные прогоны по швам рядов, с делением по допустимому пролёту
                double span = SpCatalog.MaxSupportSpanMm(tMm) * Mm;
                // Row edges are snapped to a 10 mm grid and deduplicated; values are stored in
                // feet.
                var rl = new SortedSet<double>();
                foreach (double r in rowJoints) rl.Add(Math.Round(r / (10.0 / 304.8)) * 10 * Mm);
                double rhi = w.ZMax, rlo = w.ZMin;
                var rList = new List<double>(rl);
                // Any gap larger than the span is split evenly. For example, rows at 0 and 3000 mm
                // with a 1200 mm span give 3 parts, adding 1000 and 2000 mm. Adding to rl is safe
                // because the loop walks the copy rList.
                for (int q = 0; q + 1 < rList.Count; q++)
                {
                    int parts = (int)Math.Ceiling((rList[q + 1] - rList[q]) / span);
                    for (int k2 = 1; k2 < parts; k2++) rl.Add(rList[q] + (rList[q + 1] - rList[q]) * k2 / parts);
                }
                foreach (double v in rl)
                {
                    // The joint test uses the unsnapped row edges, so a 60 mm tolerance covers the
                    // snapping.
                    bool joint = IsJoint(rowJoints, v) && v > rlo + 60.0 / 304.8 && v < rhi - 60.0 / 304.8;
                    var item = joint ? SpDobor.Phg2() : SpDobor.Phg3();
                    // Girt heights are clamped to at least 100 mm inside the wall's panel range.
                    double zv = Math.Min(Math.Max(v, rlo + 100.0 / 304.8), rhi - 100.0 / 304.8);
                    XYZ org = w.P0 + outward + XYZ.BasisZ * zv;
                    // Each horizontal girt runs the full wall length with a 50 mm profile height.
                    Hat(item, org, w.D, w.Len, XYZ.BasisZ, -w.N, h);
                    SubFix(item, w.Len, joint);
                }
            }
        }

        /// <summary>Фурнитура опорного профиля: лента между панелью и профилем + крепёж к колонне.</summary>
        void SubFix(SpDoborItem it, double lenFt, bool joint)
        {
            // The length is in metres; tape is doubled on joint profiles, and fixings come in
            // pairs at a 600 mm pitch.
            double m = lenFt / Mm / 1000;
            Fix("Узел — Опорный профиль ПХГ (к колонне / ригелю)", "Лента уплотнительная ЛБ 30×2 (между панелью и профилем)", "п.м", m * (joint ? 2 : 1));
            Fix("Узел — Опорный профиль ПХГ (к колонне / ригелю)", "Саморез / болт крепления профиля к колонне (ригелю), 2 шт. шаг 600 мм", "шт", 2 * Count(lenFt, 600));
        }

        /// <summary>Опорный профиль-шляпа: стенка A, две стенки высотой h, две полки B;
        /// развёртка = A + 2·B + 2·h. t = 2 мм (уточнить).</summary>
        void Hat(SpDoborItem it, XYZ org, XYZ path, double len, XYZ side, XYZ depth, double h)
        {
            // Builds five thin rectangles in the side/depth plane and extrudes each along the
            // path. Pieces shorter than 50 mm create nothing and are not counted.
            if (len < 50.0 / 304.8) return;
            double A = it.LegAMm * Mm, B = it.LegBMm * Mm, t = 2.0 / 304.8;
            var S = side.Normalize(); var D = depth.Normalize(); var path2 = path.Normalize();
            var slabs = new List<Tuple<XYZ, XYZ, double, XYZ, double>>();   // origin, widthDir, widthLen, depthDir, depthLen
            // The web is centred on org across A with thickness t. The side walls run from the web
            // to depth h, and the flanges sit at depth h−t outside the side walls.
            slabs.Add(Tuple.Create(org - S * (A / 2), S, A, D, t));         // стенка
            slabs.Add(Tuple.Create(org - S * (A / 2), S, t, D, h));         // боковая стенка слева
            slabs.Add(Tuple.Create(org + S * (A / 2 - t), S, t, D, h));     // боковая стенка справа
            slabs.Add(Tuple.Create(org - S * (A / 2 + B) + D * (h - t), S, B, D, t)); // полка влево
            slabs.Add(Tuple.Create(org + S * (A / 2) + D * (h - t), S, B, D, t));     // полка вправо
            var geoms = new List<GeometryObject>();
            foreach (var sl in slabs)
            {
                // a0→a1 runs across the side direction and a1→a2 into depth, giving a closed
                // rectangle.
                var a0 = sl.Item1; var a1 = a0 + sl.Item2 * sl.Item3; var a2 = a1 + sl.Item4 * sl.Item5; var a3 = a0 + sl.Item4 * sl.Item5;
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(a0, a1)); loop.Append(Line.CreateBound(a1, a2));
                loop.Append(Line.CreateBound(a2, a3)); loop.Append(Line.CreateBound(a3, a0));
                // A slab whose extrusion fails is dropped, so the element can end up with fewer
                // parts or none.
                try { geoms.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, path2, len)); } catch { }
            }
            // The element gets the same tag as trim pieces, so DeleteOld removes it too.
            var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "PelraRel"; ds.ApplicationDataId = "PelraRel.SendvichDobor";
            try { if (geoms.Count > 0) ds.SetShape(geoms); } catch { }
            try { ds.Name = it.Code; } catch { }
            double m = len / Mm / 1000;
            double fl = Math.Round(h / Mm);
            // When the actual height differs from 50 mm, the literal "h=50 мм" in the catalogue
            // name is replaced; for example, fl = 80 gives "h=80 мм".
            string item_ = Math.Abs(fl - 50) < 1 ? it.Name : it.Name.Replace("h=50 мм", "h=" + fl + " мм");
            Set(ds, PNode, it.Node); Set(ds, "PelraRel_Обозначение", it.Code);
            Set(ds, "PelraRel_Наименование", item_ + ", t=2 мм (уточнить)");
            Set(ds, PQty, Math.Round(m, 2)); Set(ds, PUnit, "п.м");
            // The developed width in mm is web + two flanges + two side walls.
            double cross = it.LegAMm + 2 * it.LegBMm + 2 * fl;
            // Mass is metres × developed width in m × 15.7; for example, 3 m with a 200 mm
            // development gives 3 × 0.2 × 15.7 = 9.42 kg.
            Set(ds, "PelraRel_Масса", Math.Round(m * cross / 1000 * 15.7, 2));
            Pieces++; Meters += m;
        }

        /// <summary>Позиции колонн по длине стены и их отступ от плоскости стены (высота опорного профиля);
        /// слишком малый отступ заменяется на 50 мм и учитывается как коллизия.</summary>
        List<KeyValuePair<double, double>> ColumnSupports(WallInfo w)
        {
            var raw = new List<KeyValuePair<double, double>>();          // u, отступ
            // The reference plane is the −N wall face, the same face the supports are placed on.
            XYZ plane = w.P0 - w.N * w.Half;
            if (_columns == null)
            {
                // несущие и архитектурные колонны
                var cf = new ElementMulticategoryFilter(new List<BuiltInCategory>
                    { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns });
                // Structural and architectural columns are both collected, excluding types.
                _columns = new FilteredElementCollector(_doc).WherePasses(cf).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>().ToList();
            }
            var columns = _columns;
            foreach (var c in columns)
            {
                var bb = c.get_BoundingBox(null);
                if (bb == null) continue;
                // Columns must reach at least 300 mm into the wall's height range at both ends.
                if (bb.Max.Z < w.ZMin + 300.0 / 304.8 || bb.Min.Z > w.ZMax - 300.0 / 304.8) continue;
                double u1 = double.MaxValue, u2 = double.MinValue, w1 = double.MaxValue, w2 = double.MinValue;
                foreach (var p in Corners8(bb))
                {
                    var rel = new XYZ(p.X, p.Y, 0) - plane;
                    // u is the position along the wall, and wd is the distance out from the face
                    // along −N.
                    double u = rel.DotProduct(w.D), wd = -rel.DotProduct(w.N);
                    u1 = Math.Min(u1, u); u2 = Math.Max(u2, u);
                    w1 = Math.Min(w1, wd); w2 = Math.Max(w2, wd);
                }
                double uc = (u1 + u2) / 2;
                // The column centre may lie up to 100 mm beyond either wall end; it is clamped
                // later.
                if (uc < -100.0 / 304.8 || uc > w.Len + 100.0 / 304.8) continue;
                // Columns lying entirely more than one panel thickness behind the face, or
                // starting more than 600 mm out, are ignored.
                if (w2 < -w.T || w1 > 600.0 / 304.8) continue;   // колонна у плоскости стены, не дальше 600 мм
                // The nearest column face distance w1 becomes the support height.
                raw.Add(new KeyValuePair<double, double>(Math.Max(0, Math.Min(w.Len, uc)), w1));
            }
            var res = new List<KeyValuePair<double, double>>();          // свести близкие колонны
            // Columns closer than 150 mm along the wall are merged, keeping the one with the
            // smaller offset.
            foreach (var su in raw.OrderBy(x => x.Key))
            {
                if (res.Count > 0 && Math.Abs(res[res.Count - 1].Key - su.Key) < 150.0 / 304.8)
                {
                    if (su.Value < res[res.Count - 1].Value) res[res.Count - 1] = su;   // ближайшая к стене
                    continue;
                }
                res.Add(su);
            }
            for (int i = 0; i < res.Count; i++)
            {
                double u = res[i].Value;
                // Offsets under 20 mm, including overlaps, are replaced with 50 mm and counted as
                // clashes.
                if (u < 20.0 / 304.8) { Clashes++; u = 50.0 / 304.8; }
                res[i] = new KeyValuePair<double, double>(res[i].Key, u);
            }
            return res;
        }
        #endregion

        #region общее

        /// <summary>
        /// Gives the fixing count at a pitch, including both ends: ceil(length/pitch)+1. For
        /// example, 1 m at 300 mm gives 4+1 = 5, and zero length still gives 1.
        /// </summary>
        static int Count(double lengthFt, double stepMm)
        {
            return (int)Math.Ceiling(lengthFt / (stepMm / 304.8)) + 1;
        }

        /// <summary>
        /// Keyed by node and name; the unit comes from the first call for a key, and later calls
        /// only add quantity.
        /// </summary>
        readonly Dictionary<string, SpQty> _qty = new Dictionary<string, SpQty>();

        void Fix(string node, string name, string unit, double qty)
        {
            string key = node + "|" + name;
            // The first call for a key creates its row; every call adds qty, so repeated items
            // across walls sum.
            if (!_qty.TryGetValue(key, out var e)) _qty[key] = e = new SpQty { Node = node, Name = name, Unit = unit };
            e.Qty += qty;
        }

        void Piece(SpDoborItem it, string ral, XYZ org, XYZ path, double len, XYZ legA, double la, XYZ legB, double lb)
        {
            // Pieces shorter than 50 mm are skipped entirely, including the counters.
            if (len < 50.0 / 304.8) return;
            var geoms = new List<GeometryObject>();
            double t = 2.0 / 304.8;
            // The profile is drawn as two 2 mm strips, one per leg, each extruded along the path.
            foreach (var seg in new[] { Tuple.Create(legA, la), Tuple.Create(legB, lb) })
            {
                XYZ d = seg.Item1.Normalize();
                // The strip thickness runs perpendicular to both path and leg. A leg parallel to
                // the path has no cross product and is omitted.
                XYZ x = path.Normalize().CrossProduct(d);
                if (x.GetLength() < 1e-6) continue;
                x = x.Normalize();
                double wlen = seg.Item2;
                var loop = new CurveLoop();
                // The rectangle runs from org along the leg for its length, then across by t.
                XYZ p0 = org, p1 = org + d * wlen, p2 = p1 + x * t, p3 = org + x * t;
                loop.Append(Line.CreateBound(p0, p1)); loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3)); loop.Append(Line.CreateBound(p3, p0));
                try
                {
                    geoms.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { loop }, path.Normalize(), len));
                }
                catch { }
            }
            var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = "PelraRel";
            ds.ApplicationDataId = "PelraRel.SendvichDobor";
            // Shape errors are swallowed, so an element may exist with parameters but no geometry.
            try { if (geoms.Count > 0) ds.SetShape(geoms); } catch { }
            try { ds.Name = it.Code + " " + it.Name; } catch { }
            double m = len / Mm / 1000;
            Set(ds, PNode, it.Node);
            Set(ds, "PelraRel_Обозначение", it.Code);
            // The name adds the developed width and the 0.6 mm gauge to the catalogue name.
            Set(ds, "PelraRel_Наименование", it.Name + ", развёртка " + Math.Round(it.DevMm) + " мм, t=0,6 мм");
            Set(ds, PQty, Math.Round(m, 2));
            Set(ds, PUnit, "п.м");
            // Mass is metres × developed width in m × 4.91.
            Set(ds, "PelraRel_Масса", Math.Round(m * it.DevMm / 1000 * 4.91, 2));   // сталь 0,6 мм, оцинк.
            Set(ds, PNote, ral);
            Pieces++;
            Meters += m;
        }

        void WriteQuantities()
        {
            foreach (var q in _qty.Values)
            {
                // One element without geometry is created per accumulated hardware row, so the
                // schedule can list it beside the profiles.
                var ds = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "PelraRel"; ds.ApplicationDataId = "PelraRel.SendvichDobor";
                try { ds.Name = q.Name; } catch { }
                Set(ds, PNode, q.Node);
                Set(ds, "PelraRel_Обозначение", "");
                Set(ds, "PelraRel_Наименование", q.Name);
                // Quantities in pieces are rounded to whole numbers; all other units are rounded
                // to 0.1.
                Set(ds, PQty, Math.Round(q.Qty, q.Unit == "шт" ? 0 : 1));
                Set(ds, PUnit, q.Unit);
                // Mass is written only when the name matches a known unit mass.
                double um = UnitMass(q.Name);
                if (um > 0) Set(ds, "PelraRel_Масса", Math.Round(q.Qty * um, 2));
            }
        }

        static double UnitMass(string name)
        {
            string n = name ?? "";
            // Checks run in order and the first match wins. A screw "Ø5,5×32" gives 32 × 0.00021 =
            // 0.00672 kg each.
            var mt = System.Text.RegularExpressions.Regex.Match(n, @"Ø5,5×(\d+)");
            if (mt.Success) return double.Parse(mt.Groups[1].Value) * 0.00021;   // винт с ЭПДМ-шайбой, кг/шт.
            if (n.Contains("4,2×76")) return 0.008;
            if (n.Contains("4,2×16")) return 0.002;
            if (n.Contains("Анкер")) return 0.03;
            if (n.Contains("крепления профиля")) return 0.012;
            if (n.Contains("ЛБ 30×2")) return 0.09;              // самоклеющаяся, кг/п.м.
            if (n.Contains("ПСУЛ")) return 0.03;
            if (n.Contains("замкового")) return 0.05;            // герметик
            if (n.Contains("Пена")) return 0.9;                  // баллон ~850 г
            return 0;
        }

        /// <summary>
        /// Writes only to an existing, writable parameter with text storage; a missing parameter or
        /// a set error leaves it unchanged.
        /// </summary>
        static void Set(Element e, string name, string v)
        {
            var p = e.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                try { p.Set(v ?? ""); } catch { }
        }

        /// <summary>
        /// Same as the text overload, but only for parameters with Double storage.
        /// </summary>
        static void Set(Element e, string name, double v)
        {
            var p = e.LookupParameter(name);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                try { p.Set(v); } catch { }
        }
        #endregion

        #region спецификация

        public const string SpecName = "Спецификация по узлам фасадных элементов";

        public ViewSchedule EnsureSchedule()
        {
            // A non-template schedule with this exact name is reused as-is, only adding the roof
            // filter.
            var existing = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == SpecName);
            if (existing != null) { ExcludeRoof(existing); return existing; }
            // Otherwise a new Generic Model schedule is created, so every DirectShape made here
            // falls within its category.
            var vs = ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            try { vs.Name = SpecName; } catch { }
            var def = vs.Definition;
            // Fields are matched to parameters by id; a parameter that is not registered or not
            // schedulable returns null and is skipped below.
            var all = def.GetSchedulableFields();
            var fNode = Add(def, all, PNode);
            var fName = Add(def, all, "PelraRel_Обозначение");
            var fDesc = Add(def, all, "PelraRel_Наименование");
            var fQty = Add(def, all, PQty);
            var fUnit = Add(def, all, PUnit);
            var fMass = Add(def, all, "PelraRel_Масса");
            var fNote = Add(def, all, PNote);
            Head(fName, "Обозначение", 20);
            Head(fDesc, "Наименование", 85);
            Head(fQty, "Кол.", 15);
            Head(fUnit, "Ед. изм.", 15);
            Head(fMass, "Масса, кг", 18);
            Head(fNote, "Примечание", 22);
            // Quantity and mass show totals on each grouped row.
            foreach (var f in new[] { fQty, fMass })
                if (f != null) try { f.DisplayType = ScheduleFieldDisplayType.Totals; } catch { }
            // The node column is hidden but becomes the first grouping with a header row, and the
            // HasValue filter drops elements without a node.
            if (fNode != null)
            {
                fNode.IsHidden = true;
                def.AddSortGroupField(new ScheduleSortGroupField(fNode.FieldId) { ShowHeader = true });
                try { def.AddFilter(new ScheduleFilter(fNode.FieldId, ScheduleFilterType.HasValue)); } catch { }
            }
            // Rows sharing designation, name and note are merged, since the schedule is not
            // itemised.
            if (fName != null) def.AddSortGroupField(new ScheduleSortGroupField(fName.FieldId));
            if (fDesc != null) def.AddSortGroupField(new ScheduleSortGroupField(fDesc.FieldId));
            if (fNote != null) def.AddSortGroupField(new ScheduleSortGroupField(fNote.FieldId));
            def.IsItemized = false;
            def.ShowGrandTotal = false;
            ExcludeRoof(vs);
            return vs;
        }

        void ExcludeRoof(ViewSchedule vs)
        {
            // узлы кровли — фильтром по параметру узла на «Кровля», если такого фильтра ещё нет
            try
            {
                // Finds the field bound to the node parameter.
                var def = vs.Definition;
                var pid = SpParams.Id(_doc, PNode);
                for (int i = 0; i < def.GetFieldCount(); i++)
                {
                    var fld = def.GetField(i);
                    // Fields bound to other parameters are passed over.
                    if (fld.ParameterId != pid) continue;
                    foreach (var f in def.GetFilters())
                        if (f.FieldId == fld.FieldId && f.FilterType == ScheduleFilterType.NotBeginsWith) return;
                    // Values starting with "Кровля" are excluded. If any NotBeginsWith filter
                    // already exists on that field, nothing is added, and any error leaves the
                    // schedule unchanged.
                    def.AddFilter(new ScheduleFilter(fld.FieldId, ScheduleFilterType.NotBeginsWith, "Кровля"));
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the parameter id is invalid, not schedulable, or cannot be added, so
        /// callers skip headings and sorting for it.
        /// </summary>
        ScheduleField Add(ScheduleDefinition def, IList<SchedulableField> all, string pname)
        {
            var pid = SpParams.Id(_doc, pname);
            if (pid == ElementId.InvalidElementId) return null;
            var sf = all.FirstOrDefault(f => f.ParameterId == pid);
            if (sf == null) return null;
            try { return def.AddField(sf); } catch { return null; }
        }

        /// <summary>
        /// Column width is given in mm and stored in feet; null fields and setting errors are
        /// ignored.
        /// </summary>
        static void Head(ScheduleField f, string text, double mm)
        {
            if (f == null) return;
            try { f.ColumnHeading = text; f.GridColumnWidth = mm / 304.8; } catch { }
        }

        #endregion
    }
}
