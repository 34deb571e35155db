/*
 * Computes reinforcement demand for Revit structural beams, floors, walls and foundations. Section
 * sizes come from length parameters or, failing that, from geometry extents. Design forces come
 * from custom parameters, the column or wall above, or Revit analytical line and point loads. Each
 * element method fills a HisobCore input, maps the output areas onto LiraRow objects inside a
 * LiraHostDemand, and passes it to Finish, which runs LiraDesign.Design with the shared _lira
 * settings and builds the HisobRow status. Beam loads are gathered once per instance into
 * _beamLoads on the first beam and reused for every later beam.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PELRAREL.Structural.Hisob;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit;

namespace PELRAREL.Structural.Hisob
{
    // PELRAREL.Structural.Wall (the namespace) would hide Revit's Wall here.
    using Wall = Autodesk.Revit.DB.Wall;

    public sealed class HisobRevit
    {
        /// <summary>
        /// Millimetres per foot. Revit internal lengths times Ft give mm, and a further division by
        /// 1000 gives metres. For example, 10 ft → 3048 mm → 3.048 m.
        /// </summary>
        const double Ft = 304.8;                     // футдан мм
        readonly Document _doc;
        readonly HisobSettings _s;
        readonly HisobCore.Mat _m;
        readonly LiraSettings _lira;
        /// <summary>
        /// Built on the first BeamLoads call and never rebuilt, so it is a snapshot of the model's
        /// loads for the lifetime of this object. Keys are physical beam ids where the association
        /// manager resolves them, otherwise analytical host ids.
        /// </summary>
        Dictionary<ElementId, double[]> _beamLoads;   // хост балка → {q·L кН, P кН}
        /// <summary>
        /// Filled by BeamLoads with the count of loads whose case factor is zero; the caller reads
        /// it after processing.
        /// </summary>
        public List<string> Warnings = new List<string>();

        public HisobRevit(Document doc, HisobSettings s)
        {
            // Material properties are derived once from the settings and shared by every HisobCore
            // call made by this instance.
            _doc = doc; _s = s; _m = HisobCore.Materials(s);
            _lira = LiraSettings.Load();
            // The stirrup settings from HisobSettings override the loaded LiraSettings, so
            // LiraDesign.Design in Finish proposes stirrups with these values. The leg count is
            // raised to at least 2, so 0 or 1 becomes 2.
            _lira.StirrupDiameterMm = s.StirrupDiameterMm;
            _lira.StirrupLegs = Math.Max(2, s.StirrupLegs);
        }

        // ---------- параметры и геометрия Revit ----------

        public static double Num(Element e, string name)
        {
            // Zero doubles as "not given": it comes back for a null element, a missing or empty
            // parameter, an unparsable string and any other storage type. Callers test "> 0" on
            // that basis.
            if (e == null) return 0;
            var p = e.LookupParameter(name);
            if (p == null || !p.HasValue) return 0;
            switch (p.StorageType)
            {
                // Double parameters are returned in Revit internal units, with no conversion;
                // callers must know which unit a parameter is stored in.
                case StorageType.Double: return p.AsDouble();
                case StorageType.Integer: return p.AsInteger();
                case StorageType.String:
                    double v;
                    // The comma is swapped for a point before an invariant-culture parse, so both
                    // "12,5" and "12.5" yield 12.5.
                    return double.TryParse((p.AsString() ?? "").Trim().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Checks the instance first and then its type, trying the names in the given order. The
        /// first positive Double value wins and is converted from feet to mm; 0 means nothing
        /// matched.
        /// </summary>
        static double LengthParamMm(Element e, params string[] names)
        {
            // With a null element both slots are null and the loop skips them, giving 0.
            var types = new Element[] { e, e == null ? null : e.Document.GetElement(e.GetTypeId()) };
            foreach (Element o in types)
            {
                if (o == null) continue;
                foreach (string name in names)
                {
                    var p = o.LookupParameter(name);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble() * Ft;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same instance-then-type lookup as LengthParamMm, but for one built-in parameter; returns
        /// mm, or 0 when neither carries a positive length.
        /// </summary>
        static double BuiltInMm(Element e, BuiltInParameter bip)
        {
            var types = new Element[] { e, e == null ? null : e.Document.GetElement(e.GetTypeId()) };
            foreach (Element o in types)
            {
                var p = o == null ? null : o.get_Parameter(bip);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    return p.AsDouble() * Ft;
            }
            return 0;
        }

        /// <summary>Точки всех рёбер геометрии элемента (вершины грани), футы.</summary>
        static List<XYZ> Points(Element e)
        {
            var pts = new List<XYZ>();
            // Fine detail gives the full solid; references are not needed because only edge
            // endpoints are read.
            Collect(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false }), pts);
            return pts;
        }

        static void Collect(GeometryElement g, List<XYZ> pts)
        {
            if (g == null) return;
            foreach (GeometryObject o in g)
            {
                var solid = o as Solid;
                // Solids with near-zero volume are skipped; they carry no real extent.
                if (solid != null && solid.Volume > 1e-9)
                    foreach (Edge edge in solid.Edges)
                    {
                        Curve c = edge.AsCurve();
                        pts.Add(c.GetEndPoint(0));
                        pts.Add(c.GetEndPoint(1));
                    }
                var inst = o as GeometryInstance;
                // Recurses into family instance geometry, which GetInstanceGeometry returns
                // already placed in model coordinates.
                if (inst != null) Collect(inst.GetInstanceGeometry(), pts);
            }
        }

        /// <summary>Проекции точек на направление, мм.</summary>
        static double Extent(List<XYZ> pts, XYZ dir)
        {
            // Returns 0 for no points or a zero-length direction; callers treat 0 as "size
            // unknown".
            if (pts.Count == 0 || dir == null || dir.GetLength() < 1e-9) return 0;
            // Normalising makes the projections true lengths. For example, points projecting to 0
            // and 1 ft give 304.8 mm whatever the input vector's magnitude.
            XYZ d = dir.Normalize();
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (XYZ p in pts)
            {
                double v = p.DotProduct(d);
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            return (hi - lo) * Ft;
        }

        static string Name(Element e)
        {
            var t = e.Document.GetElement(e.GetTypeId()) as ElementType;
            // Uses the type name when one exists, otherwise the element name, and always appends
            // the element id.
            return (t != null ? t.Name : e.Name) + " (ID " + e.Id.Value + ")";
        }

        LiraHostDemand NewDemand(LiraEntity entity, Element host, LiraRow row)
        {
            // Starts a demand with a single row; the host's element id, as an invariant string, is
            // its only LiraId.
            return new LiraHostDemand { Entity = entity, Host = host, Rows = { row },
                LiraIds = { host.Id.Value.ToString(CultureInfo.InvariantCulture) } };
        }

        HisobRow Finish(LiraHostDemand d, string input, bool calcOk, List<string> notes, bool hasInput)
        {
            // Design fills d.Ok, d.Status and the proposal from the rows and the shared _lira
            // settings; r.Ok needs both this and the HisobCore check.
            LiraDesign.Design(d, _lira);
            var r = new HisobRow { Demand = d, Input = input, HasInput = hasInput };
            r.Ok = calcOk && d.Ok;
            var st = new List<string>();
            if (!hasInput) st.Add("кучлар берилмаган — фақат минимал арматура");
            st.AddRange(notes.Where(n => !string.IsNullOrWhiteSpace(n)));
            // A design status of "OK" or blank is left out, so Status reads "OK" only when there
            // are no notes and no missing input.
            if (!string.IsNullOrWhiteSpace(d.Status) && d.Status != "OK") st.Add(d.Status);
            r.Status = st.Count == 0 ? "OK" : string.Join("; ", st);
            // A row is marked for output only when the calculation passed and real forces were
            // supplied; minimum-reinforcement rows stay unselected.
            d.Selected = r.Ok && hasInput;   // жадвалга фақат ҳисоби олинган чиқади
            return r;
        }

        // ========================= БАЛКА =========================

        public static bool IsBeam(Element e)
        {
            // Requires a FamilyInstance in Structural Framing with a curve location; Beam casts
            // Location to LocationCurve on the strength of this.
            return e is FamilyInstance && e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming &&
                   e.Location is LocationCurve;
        }

        public HisobRow Beam(FamilyInstance beam)
        {
            Curve c = ((LocationCurve)beam.Location).Curve;
            // Span in metres from the location curve length.
            double L = c.Length * Ft / 1000.0;                       // м

            // Names are tried in this order, on the instance before the type; the first positive
            // length gives the section size in mm.
            double b = LengthParamMm(beam, "b", "B", "Ширина", "ADSK_Размер_Ширина", "Width");
            double h = LengthParamMm(beam, "h", "H", "Высота", "ADSK_Размер_Высота", "Height", "Depth");
            if (b <= 0 || h <= 0)
            {
                // кесим параметрлари бўлмаса — балка ўқига нисбатан ташқи габарит
                List<XYZ> pts = Points(beam);
                // Fallback sizes come from geometry. Width is taken across the axis on a
                // horizontal line (Z × axis), and height from the vertical extent.
                XYZ tP = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                XYZ nP = XYZ.BasisZ.CrossProduct(tP);
                // For a vertical member the cross product is zero, so the world X axis is used
                // instead.
                if (nP.GetLength() < 1e-6) nP = XYZ.BasisX;
                if (b <= 0) b = Extent(pts, nP);
                if (h <= 0) h = Extent(pts, XYZ.BasisZ);
            }
            if (b <= 0 || h <= 0)
                throw new InvalidOperationException("кесим ўлчамлари аниқланмади");

            // Revit юкламалари
            double[] loads = BeamLoads(beam.Id);
            // loads[0] is the total q·L in kN, so dividing by the span gives kN/m; for example, 60
            // kN over 6 m gives 10 kN/m. The 1e-6 floor avoids division by zero.
            double qDist = loads[0] / Math.Max(L, 1e-6);
            double P = loads[1];
            // mm² divided by 1e6 gives m², times 25 kN/m³ and the dead-load factor. For example,
            // 300×600 gives 0.18 m² × 25 = 4.5 kN/m before the factor.
            if (_s.SelfWeight) qDist += b * h / 1e6 * 25.0 * _s.FactorDead;   // хусусий оғирлик

            // параметрдан қўшимча юк
            qDist += Num(beam, "PELRAREL_BEAM_LOAD_KN_M");

            double mSpan, mSupp, Q;
            // Scheme 0 is simply supported, 2 is fixed at both ends, and any other value uses the
            // continuous-beam coefficients. For example, q=10 kN/m, L=6 m and P=0 in scheme 0 give
            // mSpan=45 kN·m and Q=30 kN.
            switch (_s.BeamScheme)
            {
                case 0:     // бир оралиқли, шарнирли таянч
                    mSpan = qDist * L * L / 8.0 + P * L / 4.0;
                    mSupp = 0;
                    Q = qDist * L / 2.0 + P;
                    break;
                case 2:     // икки учи қистирилган
                    mSpan = qDist * L * L / 24.0 + P * L / 8.0;
                    mSupp = qDist * L * L / 12.0 + P * L / 8.0;
                    Q = qDist * L / 2.0 + P;
                    break;
                default:    // кўп оралиқли узлуксиз
                    mSpan = qDist * L * L / 11.0 + P * L / 5.0;
                    mSupp = qDist * L * L / 11.0 + P * L * 0.188;
                    Q = qDist * L * 0.6 + P;
                    break;
            }
            bool paramM = false; double pm;
            // Parameter values replace the computed forces one by one. The span moment is taken
            // only when positive, while support moment and shear are taken by absolute value.
            if ((pm = Num(beam, "PELRAREL_BEAM_M_SPAN_KNM")) > 0) { mSpan = pm; paramM = true; }
            if ((pm = Math.Abs(Num(beam, "PELRAREL_BEAM_M_SUPPORT_KNM"))) > 0) { mSupp = pm; paramM = true; }
            if ((pm = Math.Abs(Num(beam, "PELRAREL_BEAM_Q_KN"))) > 0) { Q = pm; paramM = true; }

            var o = HisobCore.Beam(new HisobCore.BeamIn
            {
                BMm = b, HMm = h, MSpanKNm = mSpan, MSupportKNm = mSupp, QKN = Q
            }, _s, _m);

            // The support section carries top bars and stirrups; the midspan section carries
            // bottom bars, top bars and stirrups.
            var row1 = new LiraRow { Entity = LiraEntity.Beam, AU3 = o.AsTopSupport, ASW1 = o.AswSupport };
            var row2 = new LiraRow { Entity = LiraEntity.Beam, AU1 = o.AsBottom, AU3 = o.AsTopSpan, ASW1 = o.AswSpan };
            var d = NewDemand(LiraEntity.Beam, beam, row1);
            d.Rows.Add(row2);
            // BeamRatio places each row along the span: 0 at the support and 0.5 at midspan.
            d.BeamRatio[row1] = 0;       // таянчдаги кесим
            d.BeamRatio[row2] = 0.5;     // оралиқ ўртасидаги кесим
            string input = HisobCore.N1(b) + "×" + HisobCore.N1(h) + ", L=" + L.ToString("0.00", HisobCore.Ru) +
                " м; " + (paramM ? "параметрдан: "
                    : "q=" + HisobCore.N1(qDist) + " кН/м" + (P > 0 ? ", P=" + HisobCore.N1(P) + " кН" : "") + "; ") +
                "M пр=" + HisobCore.N1(mSpan) + ", M тр=" + HisobCore.N1(mSupp) + " кН·м, Q=" + HisobCore.N1(Q) + " кН";
            // Self-weight alone does not count as loaded; any parameter force, Revit load or extra
            // line load does.
            bool loaded = paramM || loads[0] > 0 || loads[1] > 0 || Num(beam, "PELRAREL_BEAM_LOAD_KN_M") > 0;
            var notes = new List<string>(o.Notes);
            if (!loaded) notes.Add("Revit юклари топилмади — фақат хусусий оғирлик");
            // hasInput is passed as true so the beam is designed and reported; an unloaded beam is
            // then dropped from the table by clearing Selected.
            HisobRow hr = Finish(d, input, o.Ok, notes, true);
            if (!loaded) hr.Demand.Selected = false;       // юкламасиз балка жадвалга чиқмайди
            return hr;
        }

        /// <summary>Revit аналитик юкламаларидан балка юклари {q·L кН, P кН}.</summary>
        double[] BeamLoads(ElementId beamId)
        {
            // The first call scans every load in the document, so later beams only do a dictionary
            // lookup.
            if (_beamLoads == null)
            {
                _beamLoads = new Dictionary<ElementId, double[]>();
                AnalyticalToPhysicalAssociationManager apm = null;
                // If the association manager cannot be obtained, apm stays null and loads remain
                // keyed by their analytical host id.
                try { apm = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(_doc); }
                catch { }
                int unknown = 0;
                foreach (Element le in new FilteredElementCollector(_doc).OfClass(typeof(LoadBase)))
                {
                    var lb = le as LoadBase;
                    // Only line and point loads are summed; other LoadBase kinds, such as area
                    // loads, are skipped without a count.
                    if (lb == null || !(lb is LineLoad || lb is PointLoad)) continue;
                    ElementId host = lb.HostElementId;
                    if (host == null || host == ElementId.InvalidElementId) continue;
                    ElementId key = host;        // аналитик → жисмоний элемент (балка)
                    try
                    {
                        if (apm != null)
                        {
                            // Maps the analytical member to its physical beam so the key matches
                            // the ElementId passed in from Beam.
                            ElementId phys = apm.GetAssociatedElementId(host);
                            if (phys != null && phys != ElementId.InvalidElementId) key = phys;
                        }
                    }
                    catch { }
                    double f = Factor(lb.LoadCaseId);
                    // Cases with a zero factor are counted for the warning and excluded from the
                    // sums.
                    if (f <= 0) { unknown++; continue; }
                    double[] pair;
                    // The first load for a host creates its {q·L, P} pair; later loads add into
                    // the same array.
                    if (!_beamLoads.TryGetValue(key, out pair)) _beamLoads[key] = pair = new double[2];
                    var line = lb as LineLoad;
                    if (line != null)
                    {
                        // Downward force is negative Z, so the sign flip makes gravity load
                        // positive, in kN/m.
                        double w1 = -UnitUtils.ConvertFromInternalUnits(line.ForceVector1.Z, UnitTypeId.KilonewtonsPerMeter);
                        double w2 = -UnitUtils.ConvertFromInternalUnits(line.ForceVector2.Z, UnitTypeId.KilonewtonsPerMeter);
                        // If the curve length cannot be read, len stays 0 and this load adds
                        // nothing.
                        double len = 0; try { len = line.GetCurve().Length * Ft / 1000.0; } catch { }
                        // Mean end intensity times length gives total kN. For example, -10 and -20
                        // kN/m over 4 m give 15 × 4 = 60 kN; a net upward result is ignored.
                        double qThis = (w1 + w2) / 2.0 * len;
                        if (qThis > 0) pair[0] += qThis * f;
                    }
                    var pt = lb as PointLoad;
                    if (pt != null)
                    {
                        // Point force, downward positive, in kN; upward forces are ignored.
                        double p = -UnitUtils.ConvertFromInternalUnits(pt.ForceVector.Z, UnitTypeId.Kilonewtons);
                        if (p > 0) pair[1] += p * f;
                    }
                }
                if (unknown > 0)
                    Warnings.Add("Шамол/сейсмик/ҳарорат ва бошқа махсус юклар (" + unknown +
                        " та) балка ҳисобига қўшилмади.");
            }
            double[] res;
            // Beams without loads get a fresh zero pair, so callers can always index [0] and [1].
            return _beamLoads.TryGetValue(beamId, out res) ? res : new double[2];
        }

        /// <summary>Юк ҳолати тури бўйича коэффициент (доимий/муддатли/қор).</summary>
        double Factor(ElementId loadCaseId)
        {
            LoadCase lc = _doc.GetElement(loadCaseId) as LoadCase;
            // A load case that cannot be resolved is treated as dead load.
            if (lc == null) return _s.FactorDead;
            // The load case subcategory decides the factor: dead, live or roof live, or snow.
            long sub = lc.SubcategoryId != null ? lc.SubcategoryId.Value : -1;
            if (sub == (long)BuiltInCategory.OST_LoadCasesDead) return _s.FactorDead;
            if (sub == (long)BuiltInCategory.OST_LoadCasesLive ||
                sub == (long)BuiltInCategory.OST_LoadCasesRoofLive) return _s.FactorLive;
            if (sub == (long)BuiltInCategory.OST_LoadCasesSnow) return _s.FactorSnow;
            // Zero tells BeamLoads to skip and count the load.
            return 0;      // ветер/сейсмика/темп. — ҳисобга олинмайди
        }

        // ========================= ПЛИТА =========================

        public static bool IsSlab(Element e)
        {
            // Only plain Floor elements in the Floors category; foundation slabs go through
            // IsFoundation instead.
            return e is Floor && e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_Floors;
        }

        public HisobRow Slab(Floor floor, LiraEntity entity)
        {
            // Thickness from the built-in floor attribute on the instance or its type, with the
            // vertical geometry extent as fallback.
            double h = BuiltInMm(floor, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
            if (h <= 0) h = Extent(Points(floor), XYZ.BasisZ);
            if (h <= 0) throw new InvalidOperationException("қалинлик аниқланмади");
            // Moments are taken by absolute value; the area parameters are passed as read.
            var s = new HisobCore.SlabIn
            {
                HMm = h,
                MxBottom = Math.Abs(Num(floor, "PELRAREL_SLAB_MX_BOTTOM_KNM_M")),
                MyBottom = Math.Abs(Num(floor, "PELRAREL_SLAB_MY_BOTTOM_KNM_M")),
                MxTop = Math.Abs(Num(floor, "PELRAREL_SLAB_MX_TOP_KNM_M")),
                MyTop = Math.Abs(Num(floor, "PELRAREL_SLAB_MY_TOP_KNM_M")),
                AsXBottom = Num(floor, "PELRAREL_AS_X_BOTTOM_MM2_M"),
                AsYBottom = Num(floor, "PELRAREL_AS_Y_BOTTOM_MM2_M"),
                AsXTop = Num(floor, "PELRAREL_AS_X_TOP_MM2_M"),
                AsYTop = Num(floor, "PELRAREL_AS_Y_TOP_MM2_M")
            };
            var o = HisobCore.Slab(s, _s, _m);
            var row = new LiraRow { Entity = entity, AsXBottom = o.AsXBottom, AsYBottom = o.AsYBottom,
                AsXTop = o.AsXTop, AsYTop = o.AsYTop };
            // Any positive moment or area counts as input; otherwise Finish notes minimum
            // reinforcement and leaves the row unselected.
            bool hasIn = s.MxBottom + s.MyBottom + s.MxTop + s.MyTop + s.AsXBottom + s.AsYBottom +
                         s.AsXTop + s.AsYTop > 0;
            string input = "h=" + HisobCore.N1(h) + " мм; M пастки " + HisobCore.N1(s.MxBottom) + "/" +
                HisobCore.N1(s.MyBottom) + ", юқори " + HisobCore.N1(s.MxTop) + "/" + HisobCore.N1(s.MyTop) +
                " кН·м/м (X/Y)";
            // The entity is passed through so Foundation can reuse this path for foundation slabs.
            return Finish(NewDemand(entity, floor, row), input, o.Ok, o.Notes, hasIn);
        }

        // ========================= ДЕВОР =========================

        public HisobRow Wall(Wall wall)
        {
            // Width is in feet internally; the result is thickness in mm.
            double t = wall.Width * Ft;       // WallType.Width мм да
            double hFloor = 0;
            var pType = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            // Unconnected height in metres, with the bounding-box height as fallback when it is
            // absent or zero.
            if (pType != null && pType.HasValue) hFloor = pType.AsDouble() * Ft / 1000.0;
            if (hFloor <= 0)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(null);
                if (bb != null) hFloor = (bb.Max.Z - bb.Min.Z) * Ft / 1000.0;
            }
            double l0 = Num(wall, "PELRAREL_WALL_L0_M");
            // Without a parameter, the effective length is the settings factor times the height.
            // For example, a factor of 0.8 and a 3 m height give l0 = 2.4 m.
            if (l0 <= 0) l0 = _s.WallL0Factor * hFloor;
            var wIn = new HisobCore.WallIn
            {
                TMm = t,
                NKN = Num(wall, "PELRAREL_WALL_N_KN_M"),
                MKNm = Num(wall, "PELRAREL_WALL_M_KNM_M"),
                L0m = l0,
                AsVertParam = Num(wall, "PELRAREL_WALL_AS_VERT_MM2_M"),
                AsHorParam = Num(wall, "PELRAREL_WALL_AS_HOR_MM2_M")
            };
            var o = HisobCore.Wall(wIn, _s, _m);
            // The same vertical and horizontal areas are assigned to both faces.
            var row = new LiraRow { Entity = LiraEntity.Wall,
                AsVerticalExterior = o.AsVertical, AsVerticalInterior = o.AsVertical,
                AsHorizontalExterior = o.AsHorizontal, AsHorizontalInterior = o.AsHorizontal };
            // N and M count by magnitude, so a negative force still marks the wall as having
            // input.
            bool hasIn = Math.Abs(wIn.NKN) + Math.Abs(wIn.MKNm) + wIn.AsVertParam + wIn.AsHorParam > 0;
            string input = "t=" + HisobCore.N1(t) + " мм, l0=" + l0.ToString("0.00", HisobCore.Ru) +
                " м; N=" + HisobCore.N1(wIn.NKN) + " кН/м, M=" + HisobCore.N1(wIn.MKNm) + " кН·м/м";
            return Finish(NewDemand(LiraEntity.Wall, wall, row), input, o.Ok, o.Notes, hasIn);
        }

        // ========================= ПОЙДЕВОР =========================

        public static bool IsFoundation(Element e)
        {
            if (e == null || e.Category == null) return false;
            if (e.Category.Id.Value != (long)BuiltInCategory.OST_StructuralFoundation) return false;
            // Foundation-category elements that are Floors, wall foundations or family instances;
            // Foundation relies on this for its final cast.
            return e is Floor || e is WallFoundation || e is FamilyInstance;
        }

        /// <summary>Пойдевор тури бўйича: Плита, Тасмали ёки якка пойдевор.</summary>
        public HisobRow Foundation(Element e)
        {
            // FoundationKind is 0 for a slab, 1 for a strip and 2 for a footing; each path sets it
            // after Finish.
            if (e is Floor) { var r = Slab((Floor)e, LiraEntity.Foundation); r.FoundationKind = 0; return r; }
            if (e is WallFoundation) return Strip((WallFoundation)e);
            return Footing((FamilyInstance)e);
        }

        double SoilR(Element e)
        {
            // A per-element soil resistance wins when positive, otherwise the settings default is
            // used.
            double p = Num(e, "PELRAREL_SOIL_R_KPA");
            return p > 0 ? p : _s.SoilRKPa;
        }

        HisobRow Footing(FamilyInstance f)
        {
            List<XYZ> pts = Points(f);
            XYZ hand = f.HandOrientation, facing = f.FacingOrientation;
            // Plan sizes are first measured along the family's hand and facing directions.
            double sA = Extent(pts, hand), sB = Extent(pts, facing);
            // тур параметрлари бўлса — улардан
            double bwA = BuiltInMm(f, BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH);
            double bwB = BuiltInMm(f, BuiltInParameter.STRUCTURAL_FOUNDATION_LENGTH);
            // When both built-in sizes exist they replace the geometry, with width going to sB and
            // length to sA.
            if (bwA > 0 && bwB > 0) { sB = bwA; sA = bwB; }
            double hF = BuiltInMm(f, BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS);
            if (hF <= 0) hF = Extent(pts, XYZ.BasisZ);
            if (sA <= 0 || sB <= 0 || hF <= 0) throw new InvalidOperationException("ўлчамлари аниқланмади");

            double N = Num(f, "PELRAREL_FND_N_KN"), mx = Num(f, "PELRAREL_FND_MX_KNM"), my = Num(f, "PELRAREL_FND_MY_KNM");
            string src = "параметрдан";
            double cA = 0, cB = 0;
            // The column above supplies its plan size even when the forces come from the footing's
            // own parameters.
            FamilyInstance col = ColumnOn(f, pts);
            if (col != null)
            {
                List<XYZ> cp = Points(col);
                cA = Extent(cp, hand); cB = Extent(cp, facing);
                // Column design forces are used only when the footing has no N of its own; the
                // moments come along with N.
                if (Math.Abs(N) < 1e-9)
                {
                    N = Num(col, "PELRAREL_N_DESIGN_KN");
                    mx = Num(col, "PELRAREL_MX_DESIGN_KNM");
                    my = Num(col, "PELRAREL_MY_DESIGN_KNM");
                    src = "колоннадан (ID " + col.Id.Value + ")";
                }
            }
            // Only N is made positive; Mx and My keep their sign.
            N = Math.Abs(N);
            var fIn = new HisobCore.FootingIn
            {
                BMm = sB, LMm = sA, HMm = hF, ColBMm = cB, ColLMm = cA,
                NKN = N, MxKNm = mx, MyKNm = my, RKPa = SoilR(f), DepthM = _s.FoundationDepthM
            };
            var o = HisobCore.Footing(fIn, _s, _m);
            var row = new LiraRow { Entity = LiraEntity.Foundation, AsXBottom = o.AsAlongL, AsYBottom = o.AsAlongB,
                PunchingDemand = o.PunchingDeficitKN };
            string input = HisobCore.N1(sB) + "×" + HisobCore.N1(sA) + "×" + HisobCore.N1(hF) +
                " мм; N=" + HisobCore.N1(N) + " кН, Mx=" + HisobCore.N1(mx) + ", My=" + HisobCore.N1(my) +
                " кН·м (" + src + "); p ўрт/max=" + HisobCore.N1(o.PMean) + "/" + HisobCore.N1(o.PMax) +
                " кПа, R=" + HisobCore.N1(fIn.RKPa);
            // The footing counts as having input only when a nonzero axial force was found.
            HisobRow r = Finish(NewDemand(LiraEntity.Foundation, f, row), input, o.Ok, o.Notes, N > 0);
            r.FoundationKind = 2;
            return r;
        }

        /// <summary>
        /// Якка пойдевор устида турган колоннани топади: колоннанинг пастки нуқтаси
        /// пойдевор контури ичида ва унинг тепасига яқин бўлиши керак.
        /// </summary>
        FamilyInstance ColumnOn(FamilyInstance f, List<XYZ> pts)
        {
            if (pts.Count == 0) return null;
            // The footing's plan box and top level come from its edge points, in feet.
            double xMin = pts.Min(p => p.X), xMax = pts.Max(p => p.X);
            double yMin = pts.Min(p => p.Y), yMax = pts.Max(p => p.Y);
            double zTop = pts.Max(p => p.Z);
            // Tolerances are in feet: 100 mm in plan and 1.5 m vertically.
            const double tol = 100.0 / 304.8;     // 100 мм
            const double dz = 1500.0 / 304.8;     // 1,5 м гача пастроқ/баландроқ
            foreach (var col in new FilteredElementCollector(_doc)
                         .OfCategory(BuiltInCategory.OST_StructuralColumns)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                XYZ pt = null;
                var lp = col.Location as LocationPoint;
                if (lp != null)
                {
                    BoundingBoxXYZ bb = col.get_BoundingBox(null);
                    // For point-based columns the base is the location XY at the bounding-box
                    // bottom, or the location point itself if no box exists.
                    pt = bb != null ? new XYZ(lp.Point.X, lp.Point.Y, bb.Min.Z) : lp.Point;
                }
                var lc = col.Location as LocationCurve;
                if (lc != null)
                {
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    // For curve-based columns the lower endpoint is taken as the base.
                    pt = (a.Z < b.Z) ? a : b;
                }
                if (pt == null) continue;
                // The first column that matches is returned, so with several candidates the
                // collector order decides.
                if (pt.X >= xMin - tol && pt.X <= xMax + tol && pt.Y >= yMin - tol && pt.Y <= yMax + tol &&
                    Math.Abs(pt.Z - zTop) <= dz)
                    return col;
            }
            return null;
        }

        HisobRow Strip(WallFoundation wf)
        {
            List<XYZ> pts = Points(wf);
            // The host wall supplies the width direction, a fallback force and the wall thickness.
            var wall = _doc.GetElement(wf.WallId) as Wall;
            double bWall = BuiltInMm(wf, BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH);
            XYZ normal = null;
            var lc = wall == null ? null : wall.Location as LocationCurve;
            if (lc != null)
            {
                XYZ d = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                // Horizontal perpendicular to the wall axis; it stays null without a curve-located
                // wall, and then width must come from the built-in parameter.
                normal = XYZ.BasisZ.CrossProduct(d);          // кенглик йўналиши
            }
            if (bWall <= 0 && normal != null) bWall = Extent(pts, normal);
            double hStrip = BuiltInMm(wf, BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS);
            if (hStrip <= 0) hStrip = Extent(pts, XYZ.BasisZ);
            if (bWall <= 0 || hStrip <= 0) throw new InvalidOperationException("ўлчамлари аниқланмади");

            double N = Num(wf, "PELRAREL_FND_N_KN_M");
            string src = "параметрдан";
            // The strip's own line load takes precedence; the wall's parameter is used only when
            // it is zero.
            if (Math.Abs(N) < 1e-9 && wall != null)
            {
                N = Num(wall, "PELRAREL_WALL_N_KN_M");
                src = "девордан (ID " + wall.Id.Value + ")";
            }
            N = Math.Abs(N);
            var sIn = new HisobCore.StripIn
            {
                BMm = bWall, HMm = hStrip, WallMm = wall != null ? wall.Width * Ft : 0,
                NKN = N, RKPa = SoilR(wf), DepthM = _s.FoundationDepthM
            };
            var o = HisobCore.Strip(sIn, _s, _m);
            var row = new LiraRow { Entity = LiraEntity.Foundation, AsXBottom = o.AsAlongL, AsYBottom = o.AsAlongB };
            string input = "b=" + HisobCore.N1(bWall) + ", h=" + HisobCore.N1(hStrip) + " мм; N=" +
                HisobCore.N1(N) + " кН/м (" + src + "); p=" + HisobCore.N1(o.PMean) + " кПа, R=" +
                HisobCore.N1(sIn.RKPa);
            HisobRow r = Finish(NewDemand(LiraEntity.Foundation, wf, row), input, o.Ok, o.Notes, N > 0);
            r.FoundationKind = 1;
            return r;
        }

        // ========================= НАТИЖА МАТНИ =========================

        /// <summary>
        /// Ҳисоб натижасининг қисқа матни.
        /// </summary>
        public static string ResultText(HisobRow r)
        {
            // Today's date in dd.MM.yyyy form, then demand → proposal and the row status.
            return "PelraRel " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ": " +
                r.Demand.DemandText + " → " + r.Demand.ProposalText + " — " + r.Status;
        }

        /// <summary>Элемент тури номи ва ID.</summary>
        public static string NameOf(Element e) { return Name(e); }
    }
}
