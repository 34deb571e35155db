/*
 * Collects straight MEP curve segments and structural host elements from the active model and from
 * loaded links, and stores them as records in active-model coordinates. It also offers geometry
 * tests between those records and makes sure shared instance parameters exist and are bound to
 * chosen categories. CollectSegments and CollectHosts both walk the active document and, when
 * asked, each loaded link returned by Links, applying the link's total transform to every point,
 * solid and box. A caller can run BoxHit as a cheap overlap test before Hits runs the costlier
 * solid-curve intersection. MepSharedParams.Ensure creates missing definitions through a temporary
 * shared parameter file, restores the application's previous file path, and then widens existing
 * instance bindings through Extend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelraRel.Core.Utils;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace PelraRel._10_MEP.Common
{
    /// <summary>Bir MEP segmenti (havo/quvur surilgan chiziq kesmasi).</summary>
    public sealed class MepSeg
    {
        /// <summary>
        /// The element the segment was read from; for a linked segment it lives in the link
        /// document, not the active one.
        /// </summary>
        public Element Source;
        /// <summary>
        /// True when the segment came from a link instance; L is then already transformed into the
        /// active model.
        /// </summary>
        public bool Linked;
        /// <summary>
        /// Either the fixed active-model label or the name of the link instance the segment came
        /// from.
        /// </summary>
        public string SourceName;
        public BuiltInCategory Cat;

        /// <summary>
        /// Bound line built from endpoints already transformed into active-model space; Add never
        /// stores one whose endpoints are closer than 0.001.
        /// </summary>
        public Line L;
        /// <summary>
        /// Filled by Size; BoxHit pads its test by the larger of W and H.
        /// </summary>
        public double W;      // eni (dumaloq bo'lsa diametr)
        public double H;      // balandligi (dumaloq bo'lsa diametr)
        public bool Round;
    }

    /// <summary>Konstruktiv element (devor/plita/pardevor...) + tolarant geometriyasi.</summary>
    public sealed class HostItem
    {
        /// <summary>
        /// Belongs to its own document, which is the link document when Linked is true.
        /// </summary>
        public Element E;
        public bool Linked;
        public string SourceName;
        public BuiltInCategory Cat;
        /// <summary>
        /// Kept so that WallDirection can map the wall's link-space location line into active-model
        /// space.
        /// </summary>
        public Transform T;                       // link -> modeldagi transformatsiya (Identity: yo'q)
        /// <summary>
        /// Only solids with volume above 1e-6 are gathered, and solids that fail to transform are
        /// dropped, so this list can be shorter than the element's real geometry.
        /// </summary>
        public List<Solid> Solids;                // host geometriyasi (transformatsiya qilingan)
        /// <summary>
        /// Axis-aligned extents in active-model space; stored items never have them null, because
        /// AddHosts skips any element whose Bounds result is null.
        /// </summary>
        public XYZ Min, Max;                      // geometriya chegaralari
    }

    /// <summary>Umumiy MEP geometriya/yig'ish yordamchilari.</summary>
    public static partial class MepGeometry
    {
        /// <summary>Konstruktiv element toifalari (truba/shamol quvurlari AYANILMAYDI).</summary>
        public static readonly BuiltInCategory[] StructureCategories = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Roofs
        };

        /// <summary>Konstruktiv toifa nomi (oddiy).</summary>
        public static string HostCategoryText(BuiltInCategory c)
        {
            // Ceilings get a label here even though they are not in StructureCategories; unlisted
            // categories fall back to the enum name, so OST_GenericModel returns
            // "OST_GenericModel".
            switch (c)
            {
                case BuiltInCategory.OST_Walls: return "Девор";
                case BuiltInCategory.OST_Floors: return "Плита";
                case BuiltInCategory.OST_StructuralFraming: return "Балка";
                case BuiltInCategory.OST_StructuralColumns: return "Устун";
                case BuiltInCategory.OST_StructuralFoundation: return "Пойдевор";
                case BuiltInCategory.OST_Roofs: return "Том";
                case BuiltInCategory.OST_Ceilings: return "Шип";
                default: return c.ToString();
            }
        }

        // ---- MEP chiziq segmentlari (shamol quvurlari + havo quvurlari) ----

        public static List<MepSeg> CollectSegments(Document doc, IEnumerable<Element> hostElements,
                                                   ICollection<BuiltInCategory> cats, bool includeLinks)
        {
            // Active-model elements come only from the caller's hostElements, while each link
            // contributes every MEPCurve found by a collector; both sources pass through the same
            // Add filters.
            var list = new List<MepSeg>();

            foreach (var e in hostElements)
            {
                // The identity transform leaves the points unchanged, so active-model segments
                // keep their own coordinates.
                Add(e, Transform.Identity, false, "Актив модель", cats, list);
            }

            if (includeLinks)
            {
                // Links has already skipped unloaded links, so ldoc below is not null.
                foreach (RevitLinkInstance li in Links(doc))
                {
                    Document ldoc = li.GetLinkDocument();
                    // The total transform maps link coordinates into active-model coordinates and
                    // is applied to each endpoint in Add.
                    Transform t = li.GetTotalTransform();
                    foreach (Element e in new FilteredElementCollector(ldoc)
                        .OfClass(typeof(MEPCurve)))
                    {
                        Add(e, t, true, li.Name, cats, list);
                    }
                }
            }

            return list;
        }

        /// <summary>Yuklangan (o'chmagan) Revit link instansiyalari.</summary>
        public static IEnumerable<RevitLinkInstance> Links(Document doc)
        {
            // The iterator is lazy, so the collector runs again each time the result is
            // enumerated.
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = null;
                // An exception from GetLinkDocument is treated the same as an unloaded link, and
                // the instance is skipped.
                try { ld = li.GetLinkDocument(); } catch { }
                if (ld == null)
                {
                    continue;
                }

                yield return li;
            }
        }

        /// <summary>
        /// Each guard returns silently, so an element that fails any check simply produces no
        /// segment and no warning.
        /// </summary>
        private static void Add(Element e, Transform t, bool linked, string src,
                                ICollection<BuiltInCategory> cats, List<MepSeg> list)
        {
            if (!(e is MEPCurve))
            {
                return;
            }

            BuiltInCategory bic = MepUtil.CategoryOf(e);
            // Elements whose category is not in cats are dropped even when they come from the
            // caller's own list.
            if (!cats.Contains(bic))
            {
                return;
            }

            var lc = e.Location as LocationCurve;
            Line rl = lc != null ? lc.Curve as Line : null;
            // Arcs, other curve types and elements without a location curve are skipped, because
            // only straight lines are kept.
            if (rl == null)
            {
                return;
            }

            double w, h; bool round;
            // When Size cannot give a cross-section, the element is dropped.
            if (!Size(e, out w, out h, out round))
            {
                return;
            }

            // Endpoints are transformed before the line is built, so L is always in active-model
            // space.
            XYZ a = t.OfPoint(rl.GetEndPoint(0));
            XYZ b = t.OfPoint(rl.GetEndPoint(1));
            // Transformed endpoints closer than 0.001 are skipped, so a degenerate line is never
            // built.
            if (a.DistanceTo(b) < 0.001)
            {
                return;
            }

            list.Add(new MepSeg
            {
                Source = e,
                Linked = linked,
                SourceName = src,
                Cat = bic,
                L = Line.CreateBound(a, b),
                W = w,
                H = h,
                Round = round
            });
        }

        // ---- Konstruktiv hostlar ----

        public static List<HostItem> CollectHosts(Document doc, ICollection<BuiltInCategory> cats,
                                                  bool includeHost, bool includeLinks)
        {
            // Unlike CollectSegments, the active document is scanned with a category collector
            // here, and only when includeHost is set.
            var list = new List<HostItem>();

            if (includeHost)
            {
                AddHosts(doc, Transform.Identity, false, "Актив модель", cats, list);
            }

            if (includeLinks)
            {
                foreach (RevitLinkInstance li in Links(doc))
                {
                    // Each link's own document and total transform are passed, so its solids and
                    // bounds end up in active-model space.
                    AddHosts(li.GetLinkDocument(), li.GetTotalTransform(), true, li.Name, cats, list);
                }
            }

            return list;
        }

        /// <summary>
        /// For each category in cats, every non-type element has its solids gathered, transformed
        /// and bounded; elements with no usable solid are skipped. If a category is listed twice in
        /// cats, its elements are added twice.
        /// </summary>
        private static void AddHosts(Document d, Transform t, bool linked, string src,
                                     ICollection<BuiltInCategory> cats, List<HostItem> list)
        {
            // Tolor uchun faqat tashqi konturlar: referenslar bilan ishlamaymiz
            // (yirik modelda ulkan RAM sarfi).
            var opt = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Medium,
                IncludeNonVisibleObjects = false
            };

            foreach (BuiltInCategory bic in cats)
            {
                var col = new FilteredElementCollector(d)
                    .OfCategory(bic).WhereElementIsNotElementType();
                foreach (Element e in col)
                {
                    var bag = new List<Solid>();
                    // A geometry error is swallowed, which leaves the bag empty and skips the
                    // element.
                    try
                    {
                        GeometryElement ge = e.get_Geometry(opt);
                        if (ge != null)
                        {
                            CollectSolids(ge, bag);
                        }
                    }
                    catch { }

                    if (bag.Count == 0)
                    {
                        continue;
                    }

                    // The transform is applied only for links, so active-model solids are used as
                    // Revit returns them.
                    if (!t.IsIdentity)
                    {
                        var tb = new List<Solid>();
                        foreach (Solid s in bag)
                        {
                            // A solid that fails to transform is dropped; if all of them fail,
                            // Bounds leaves mn null and the element is skipped below.
                            try { tb.Add(SolidUtils.CreateTransformed(s, t)); }
                            catch { }
                        }
                        bag = tb;
                    }

                    XYZ mn, mx;
                    Bounds(bag, out mn, out mx);
                    if (mn == null)
                    {
                        continue;
                    }

                    // T is stored exactly as passed, which is Identity for active-model hosts.
                    list.Add(new HostItem
                    {
                        E = e,
                        Linked = linked,
                        SourceName = src,
                        Cat = bic,
                        T = t,
                        Solids = bag,
                        Min = mn,
                        Max = mx
                    });
                }
            }
        }

        /// <summary>GeometryElement ichidan individual Solid'larni yig'ish.</summary>
        public static void CollectSolids(GeometryElement ge, List<Solid> list)
        {
            // Nested instances are walked recursively through their instance geometry, so solids
            // from families and groups are included; curves, meshes and other geometry kinds are
            // ignored.
            foreach (GeometryObject go in ge)
            {
                var s = go as Solid;
                if (s != null)
                {
                    // Solids at or below 1e-6 volume, such as empty solids, are dropped so they
                    // never reach Bounds or Hits.
                    if (s.Volume > 1e-06)
                    {
                        list.Add(s);
                    }
                    continue;
                }

                var gi = go as GeometryInstance;
                if (gi != null)
                {
                    GeometryElement inner = gi.GetInstanceGeometry();
                    if (inner != null)
                    {
                        CollectSolids(inner, list);
                    }
                }
            }
        }

        /// <summary>
        /// min and max stay null when no solid yields a bounding box, and callers check for that.
        /// </summary>
        private static void Bounds(List<Solid> solids, out XYZ min, out XYZ max)
        {
            min = max = null;
            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            bool any = false;

            foreach (Solid s in solids)
            {
                BoundingBoxXYZ bb;
                try { bb = s.GetBoundingBox(); }
                catch { continue; }
                if (bb == null)
                {
                    continue;
                }

                // A solid's box is given in its own local frame, so all eight corners are mapped
                // through bb.Transform before taking extents. For example, a box 0..2 by 0..1
                // rotated 90 degrees about Z gives X -1..0 and Y 0..2.
                Transform bt = bb.Transform ?? Transform.Identity;
                var corners = new[]
                {
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
                };
                foreach (XYZ c in corners)
                {
                    XYZ w = bt.OfPoint(c);
                    minx = Math.Min(minx, w.X); miny = Math.Min(miny, w.Y); minz = Math.Min(minz, w.Z);
                    maxx = Math.Max(maxx, w.X); maxy = Math.Max(maxy, w.Y); maxz = Math.Max(maxz, w.Z);
                    any = true;
                }
            }

            if (!any)
            {
                return;
            }

            min = new XYZ(minx, miny, minz);
            max = new XYZ(maxx, maxy, maxz);
        }

        /// <summary>Chiziq-nishon tekshirish uchun tez bounding-box sinovi.</summary>
        public static bool BoxHit(HostItem h, MepSeg s)
        {
            XYZ p0 = s.L.GetEndPoint(0), p1 = s.L.GetEndPoint(1);
            // The padding is the full larger section size. For a segment from (0,0,0) to (10,0,0)
            // with W=1 and H=0.5, the padded ranges are X -1..11, Y -1..1 and Z -1..1, so a host
            // whose Min.Y is 1.5 fails. The comparisons are inclusive, so touching boxes count as
            // a hit.
            double s2 = Math.Max(s.W, s.H);
            return Math.Min(p0.X, p1.X) - s2 <= h.Max.X && Math.Max(p0.X, p1.X) + s2 >= h.Min.X &&
                   Math.Min(p0.Y, p1.Y) - s2 <= h.Max.Y && Math.Max(p0.Y, p1.Y) + s2 >= h.Min.Y &&
                   Math.Min(p0.Z, p1.Z) - s2 <= h.Max.Z && Math.Max(p0.Z, p1.Z) + s2 >= h.Min.Z;
        }

        /// <summary>Unit chiziq x host solid'lar kesishma nuqtalari (o'rta + uzunlik).</summary>
        public static List<Tuple<XYZ, double>> Hits(HostItem h, Line line)
        {
            // The line must be in the same space as h.Solids, which is active-model space;
            // overlapping solids each add their own entries, so one physical crossing can appear
            // more than once.
            var list = new List<Tuple<XYZ, double>>();
            var oc = new SolidCurveIntersectionOptions
            {
                ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
            };

            foreach (Solid s in h.Solids)
            {
                SolidCurveIntersection x;
                // A solid that throws during intersection is skipped, and the remaining solids are
                // still tested.
                try { x = s.IntersectWithCurve(line, oc); }
                catch { continue; }

                if (x == null)
                {
                    continue;
                }

                for (int i = 0; i < x.SegmentCount; i++)
                {
                    Curve seg = x.GetCurveSegment(i);
                    XYZ a = seg.GetEndPoint(0), b = seg.GetEndPoint(1);
                    // Each inside segment gives its midpoint and length; a piece from (0,0,0) to
                    // (0,0.8,0) yields (0,0.4,0) and 0.8.
                    list.Add(Tuple.Create((a + b) * 0.5, a.DistanceTo(b)));
                }
            }

            return list;
        }

        /// <summary>Devor bo'lsa vektor yo'nalishi (normallashtirilgan); bo'lmasa null.</summary>
        public static XYZ WallDirection(HostItem h)
        {
            // Non-wall hosts and walls without a straight location line return null.
            var wall = h.E as Wall;
            var lc = wall != null ? wall.Location as LocationCurve : null;
            Line l = lc != null ? lc.Curve as Line : null;
            if (l == null)
            {
                return null;
            }

            // OfVector applies only rotation, so the link's translation does not affect the
            // direction; dropping Z keeps the result horizontal.
            XYZ d = h.T.OfVector(l.Direction);
            d = new XYZ(d.X, d.Y, 0);
            // A direction that is purely vertical becomes zero after flattening, and null is
            // returned instead of normalizing it.
            if (d.GetLength() < 1e-9)
            {
                return null;
            }

            return d.Normalize();
        }
    }

    /// <summary>Bitta PelraRel umumiy parametr ta'rifi.</summary>
    public sealed class ParamSpec
    {
        public string Name;
        public Guid Guid;
        public ForgeTypeId Spec;

        /// <summary>
        /// The guid string must parse as a Guid, otherwise the constructor throws.
        /// </summary>
        public ParamSpec(string name, string guid, ForgeTypeId spec)
        {
            Name = name;
            Guid = new Guid(guid);
            Spec = spec;
        }

        /// <summary>A parameter named with a caption: its GUID follows from the name, so every model gets the same one.</summary>
        public ParamSpec(string name, string caption, ParamSpecKind kind)
        {
            // An MD5 digest is 16 bytes, exactly what the Guid constructor takes, so the same name
            // always gives the same Guid. The hash is taken over the name's UTF-8 bytes, so names
            // that differ only in case get different Guids, while Find matches names without
            // regard to case.
            Name = name;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                Guid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
            // Any kind other than Area maps to Mass.
            Spec = kind == ParamSpecKind.Area ? SpecTypeId.Area : SpecTypeId.Mass;
        }
    }

    /// <summary>
    /// Only Area selects SpecTypeId.Area; ParamSpec treats every other value as Mass.
    /// </summary>
    public enum ParamSpecKind { Area, Mass }

    /// <summary>Havo/quvur segmentlariga umumiy parametrlar (instans)
    /// qo'shib berish: PelraRel guruhi ostida yaratish (mavjud bo'lsa -
    /// o'sha), so'ngra faqat etishmagan kategoriyalarga bog'lash
    /// (oldindan bor bog'lanmalar o'zgartirilmaydi — shu ish davomida
    /// qo'shilganlar bundan mustasno).</summary>
    public static class MepSharedParams
    {
        /// <summary>
        /// Returns true only if every spec has some binding by name at the end. Bindings are
        /// changed in doc, so the caller needs an open transaction. Warnings are optional and added
        /// only when the list is given.
        /// </summary>
        public static bool Ensure(Document doc, Autodesk.Revit.ApplicationServices.Application app,
                                  IEnumerable<BuiltInCategory> categories,
                                  IList<ParamSpec> specs,
                                  List<string> warnings)
        {
            var cats = new List<Category>();
            foreach (BuiltInCategory bic in categories)
            {
                Category c = null;
                try { c = Category.GetCategory(doc, bic); } catch { }
                // Categories that cannot be resolved or do not accept bound parameters are skipped
                // silently.
                if (c != null && c.AllowsBoundParameters)
                {
                    cats.Add(c);
                }
            }
            // With no usable category there is nothing to bind, so the method stops before
            // touching the shared parameter file.
            if (cats.Count == 0)
            {
                if (warnings != null)
                {
                    warnings.Add("Параметр боғлаш учун категория топилмади.");
                }
                return false;
            }

            // 1) Yangi ta'rifni yaratish (shared fayl proyekt paramlaridan oldin)
            var missing = specs.Where(s => Find(doc, s.Name) == null).ToList();
            // A spec counts as missing when Find sees no binding with its name, ignoring case;
            // specs that are already bound never reach the shared parameter file.
            if (missing.Count > 0)
            {
                // The previous shared parameter path is restored in the finally block, including
                // after the early return when the file cannot be opened.
                string saved = app.SharedParametersFilename;
                string tmpDir = Path.Combine(Path.GetTempPath(), "PelraRel");
                string shared = Path.Combine(tmpDir, "PelraRel_MEP_SharedParameters.txt");
                try
                {
                    Directory.CreateDirectory(tmpDir);
                    SharedParamFileUtil.Ensure(shared, "PelraRel");
                    app.SharedParametersFilename = shared;
                    DefinitionFile sf = app.OpenSharedParameterFile();
                    if (sf == null)
                    {
                        return false;
                    }
                    // An existing group is reused, so repeated runs do not create duplicate
                    // groups.
                    DefinitionGroup g = sf.Groups["PelraRel"] ?? sf.Groups.Create("PelraRel");

                    foreach (var s in missing)
                    {
                        // A definition that already exists in the file under this name is reused
                        // as is, instead of being created again.
                        var def = g.Definitions[s.Name] as ExternalDefinition;
                        if (def == null)
                        {
                            try
                            {
                                var opt = new ExternalDefinitionCreationOptions(s.Name, s.Spec)
                                {
                                    GUID = s.Guid,
                                    Visible = true,
                                    UserModifiable = true,
                                    Description = "PelraRel MEP"
                                };
                                def = g.Definitions.Create(opt) as ExternalDefinition;
                            }
                            catch (Exception ex)
                            {
                                if (warnings != null)
                                {
                                    warnings.Add(s.Name + ": " + ex.Message);
                                }
                            }
                        }
                        // If creation failed, the warning is already recorded and the spec is
                        // skipped; the final check then reports false.
                        if (def == null)
                        {
                            continue;
                        }

                        // A fresh category set holding every usable category is built for each
                        // definition.
                        var set = app.Create.NewCategorySet();
                        foreach (var c in cats)
                        {
                            set.Insert(c);
                        }
                        InstanceBinding binding = app.Create.NewInstanceBinding(set);
                        try
                        {
                            // Insert returns false when the definition is already bound; ReInsert
                            // then replaces that binding with this category set.
                            if (!doc.ParameterBindings.Insert(def, binding, GroupTypeId.Data))
                            {
                                doc.ParameterBindings.ReInsert(def, binding, GroupTypeId.Data);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (warnings != null)
                            {
                                warnings.Add(s.Name + ": " + ex.Message);
                            }
                        }
                    }
                }
                finally
                {
                    // A failure while restoring the path is ignored, so it cannot hide the result
                    // or an earlier exception.
                    try { app.SharedParametersFilename = saved; }
                    catch { }
                }
            }

            // 2) Etishmagan kategoriyalarni bog'lash (mavjudi saqlanadi)
            foreach (var s in specs)
            {
                // Extend runs for every spec; for definitions just bound to all of cats it finds
                // nothing to add and leaves them unchanged.
                Extend(doc, app, s.Name, cats);
            }

            // The result is checked by name again, so a spec bound under a differently cased name
            // still counts as present.
            bool ok = specs.All(s => Find(doc, s.Name) != null);
            if (!ok && warnings != null)
            {
                warnings.Add("Баъзи PelraRel параметрларини яратиб бўлмади.");
            }
            return ok;
        }

        /// <summary>Hujjatdagi mavjud PelraRel parametrini topish (hamma
        /// bog'lanishlarni tekshiradi — ma'lumot siyosatidan qat'i nazar).</summary>
        public static Definition Find(Document doc, string name)
        {
            // Scans every binding in order and returns the first definition whose name matches
            // ignoring case, whatever its binding kind.
            var bm = doc.ParameterBindings;
            DefinitionBindingMapIterator it = bm.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition d = it.Key;
                if (d != null && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>Mavjud instans-bog'lanish kategoriyalarini saqlab,
        /// yangi kategoriyalarni uni o'chirmasdan qo'shish.</summary>
        private static void Extend(Document doc, Autodesk.Revit.ApplicationServices.Application app,
                                   string name, List<Category> cats)
        {
            // Only the first binding whose name matches is examined; the method returns after it
            // whether or not anything changed.
            var bm = doc.ParameterBindings;
            DefinitionBindingMapIterator it = bm.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition d = it.Key;
                if (d == null || !string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var eb = it.Current as ElementBinding;
                // A type binding is left unchanged, and its categories are not extended.
                if (!(eb is InstanceBinding))
                {
                    return; // tur bog'lanishi (Type) — o'zgartirmaymiz
                }

                // When every requested category is already bound, the document is not modified.
                if (cats.All(c => eb.Categories.Contains(c)))
                {
                    return;
                }

                var set = app.Create.NewCategorySet();
                // Existing categories are copied first, so the union never drops a category that
                // was already bound.
                foreach (Category c in eb.Categories)
                {
                    set.Insert(c);
                }
                foreach (Category c in cats)
                {
                    if (!set.Contains(c))
                    {
                        set.Insert(c);
                    }
                }

                try
                {
                    // The union replaces the old binding under the Data group; if ReInsert throws,
                    // the previous binding stays in place.
                    doc.ParameterBindings.ReInsert(d, app.Create.NewInstanceBinding(set), GroupTypeId.Data);
                }
                catch
                {
                    // asl bog'lanish saqlangan qoladi
                }
                return;
            }
        }
    }
}
