/*
 * Turns lists of Revit geometry into DirectShape elements tagged with AppId and with the
 * connection GUID in ApplicationDataId, so that SteelStorage can later gather them as the parts of
 * one connection. A successful Add records the element in Created, adds its steel mass to MassKg
 * (welds excluded) and remembers the first plate. Geometry failures go to Notes instead of
 * throwing. When KmSymbol is set and Add receives KM data, Add also places a family instance copy
 * through SteelKm and links it to the same GUID. KmSymbol, KmType and KmGroup are read on each Add
 * call, so set them before adding parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._11_Metall
{
    /// <summary>Пўлат қўшимчасини (пластина, анкер, чок…) шу приложение
    /// маркери билан DirectShape сифатида ёзади ва массасини ҳисоблайди.</summary>
    internal sealed class SteelShapeWriter
    {
        public const string AppId = "PelraRel.Metall";
        public const double SteelDensity = 7850.0;          // кг/м³
        /// <summary>
        /// Converts cubic feet to cubic metres, because Revit reports solid volumes in internal ft³
        /// units.
        /// </summary>
        private const double Ft3ToM3 = 0.028316846592;

        private readonly Document _doc;
        /// <summary>
        /// The connection GUID is written into every created shape and proxy, and it is the only
        /// key that groups the parts together.
        /// </summary>
        private readonly Guid _id;

        public List<ElementId> Created { get; } = new List<ElementId>();
        public List<string> Notes { get; } = new List<string>();
        public double MassKg { get; private set; }
        /// <summary>
        /// Stays InvalidElementId until the first Plate-kind shape succeeds, and later plates don't
        /// replace it.
        /// </summary>
        public ElementId FirstPlate { get; private set; } = ElementId.InvalidElementId;
        /// <summary>КМ спецификациясидаги металл оиласидан намуна (бўлса) — ҳар қисмга
        /// Қисм тури / Гуруҳ ИД / Масса параметрлари тушади.</summary>
        public FamilySymbol KmSymbol;
        public int KmType = 2;
        public int KmGroup = 1;

        public SteelShapeWriter(Document doc, Guid id)
        {
            _doc = doc; _id = id;
        }

        public Guid ConnectionId => _id;

        /// <summary>Бошқа усулда яратилган элементни массаси билан рўйхатга олади.</summary>
        public void AddExternal(ElementId id, double kg)
        {
            // Adds the mass to the total whatever the element is, unlike Add, which leaves welds
            // out of MassKg.
            Created.Add(id);
            MassKg += kg;
        }

        /// <summary>Геометрия ҳажмидаги масса (м³ × 7850). Кесик/тешик ҳам ҳисобга олинади.</summary>
        public static double MassOf(IEnumerable<GeometryObject> geom)
        {
            // Example: one solid of 1 ft³ gives 0.028316846592 m³ × 7850, about 222.29 kg.
            // Absolute volume is used so that a solid reporting a negative volume still adds mass.
            double vol = 0.0;
            foreach (var g in geom)
                if (g is Solid s) vol += Math.Abs(s.Volume);
            return vol * Ft3ToM3 * SteelDensity;
        }

        /// <summary>
        /// Example: 222.287 becomes "222,29 кг", because invariant formatting gives a dot that is
        /// then swapped for a comma.
        /// </summary>
        public static string Kg(double kg) => kg.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " кг";

        public ElementId Add(SteelPartKind kind, IList<GeometryObject> geom, string description,
                             bool markProduct = true, SteelKmInfo km = null)
        {
            // Null entries are dropped first, so an empty or all-null list returns
            // InvalidElementId without creating anything.
            var valid = geom.Where(g => g != null).ToList();
            if (valid.Count == 0) return ElementId.InvalidElementId;

            double mass = MassOf(valid);
            // The shape is created before SetShape so that it can be tagged. On failure it must be
            // deleted so that no empty tagged element remains for SteelStorage to find.
            var ds = DirectShape.CreateElement(_doc, CategoryFor(_doc, kind));
            ds.ApplicationId = AppId;
            ds.ApplicationDataId = _id.ToString();
            try { ds.SetShape(valid); }
            catch (Exception ex)
            {
                _doc.Delete(ds.Id);
                Notes.Add(description + ": шакл яратилмади (" + ex.Message + ")");
                return ElementId.InvalidElementId;
            }

            // With markProduct set, the text reads like "Plate, 222,29 кг". The same string is
            // passed to the KM proxy.
            string comments = markProduct ? description + ", " + Kg(mass) : description;
            // Naming can throw, and the failure is ignored so that the shape keeps its default
            // name.
            try { ds.Name = description; } catch { }
            var pComments = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (pComments != null && !pComments.IsReadOnly) pComments.Set(comments);

            Created.Add(ds.Id);
            // Welds are created and listed but add no mass, even though their comment still shows
            // a computed mass.
            if (kind != SteelPartKind.Weld) MassKg += mass;
            if (kind == SteelPartKind.Plate && FirstPlate == ElementId.InvalidElementId) FirstPlate = ds.Id;

            // КМ спецификациясидаги металл оиласидан нусха (қисм тури, Гуруҳ ИД ва
            // Масса параметрлари) — пўлат рўйхатлари оиласи спецификациясига ҳам тушади.
            if (KmSymbol != null && km != null && kind != SteelPartKind.Weld)
            {
                try
                {
                    // The proxy is placed at the centroid of the largest solid by volume, or at
                    // the origin when the geometry holds no Solid.
                    var biggest = valid.OfType<Solid>().OrderByDescending(s => s.Volume).FirstOrDefault();
                    XYZ at = biggest != null ? biggest.ComputeCentroid() : XYZ.Zero;
                    var proxy = SteelKm.Place(_doc, KmSymbol, KmType, KmGroup, km, mass, comments, at);
                    // The proxy gets the proxy-schema entity with this GUID, which is how
                    // SteelStorage.Parts and FromPart find it.
                    SteelStorage.LinkProxy(_doc.GetElement(proxy), _id);
                    Created.Add(proxy);
                }
                catch (Exception ex)
                {
                    // A failed proxy leaves the DirectShape in place and only adds a note.
                    Notes.Add("КМ спецификацияси учун нусха қўйилмади: " + ex.Message);
                }
            }

            return ds.Id;
        }

        /// <summary>Қисм турига мос DirectShape категорияси; у мос келмаса — умумий
        /// боғловчилар категорияси, сўнг GenericModel. Жавоб кэшланади.</summary>
        private static readonly Dictionary<SteelPartKind, long> CategoryCache = new Dictionary<SteelPartKind, long>();

        public static ElementId CategoryFor(Document doc, SteelPartKind kind)
        {
            // The cache is static and keyed only by kind, so the first document's answer is reused
            // for later calls with the same kind in any document.
            if (CategoryCache.TryGetValue(kind, out long cached))
                return new ElementId((BuiltInCategory)cached);
            var preferred = kind == SteelPartKind.Bolt ? BuiltInCategory.OST_StructConnectionBolts
                          : kind == SteelPartKind.Anchor ? BuiltInCategory.OST_StructConnectionAnchors
                          : kind == SteelPartKind.Weld ? BuiltInCategory.OST_StructConnectionWelds
                          : BuiltInCategory.OST_StructConnectionPlates;
            // Tries the kind's own connection category, then the general structural connections
            // category, then Generic Model.
            foreach (var c in new[] { preferred, BuiltInCategory.OST_StructConnections, BuiltInCategory.OST_GenericModel })
            {
                bool ok = false;
                // An exception from IsValidCategoryId counts as invalid, and the loop moves on to
                // the next candidate.
                try { ok = DirectShape.IsValidCategoryId(new ElementId(c), doc); } catch { }
                if (ok) { CategoryCache[kind] = (long)c; return new ElementId(c); }
            }
            // Generic Model is returned even when no candidate was confirmed valid.
            CategoryCache[kind] = (long)BuiltInCategory.OST_GenericModel;
            return new ElementId(BuiltInCategory.OST_GenericModel);
        }
    }
}
