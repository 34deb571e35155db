/*
 * Works out where a floor's reinforcement sits around an opening and which bar type to use.
 * GetSlabFaceZ finds the level of the slab's top or bottom face. It first probes just outside the
 * opening, then falls back to face triangulation, then to the bounding box. GetBottomBarAxisZ and
 * GetTopBarAxisZ add or subtract the clear cover from GetCover and half a bar diameter to get bar
 * axis levels. FindBarType matches a RebarBarType by diameter in millimetres, and the unit helpers
 * convert between millimetres and Revit internal feet for the rest of the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Models;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Perekritie_uchun.Services
{
    internal static class ProemGeometryService
    {
        /// <summary>
        /// Used by GetCover only when the caller's fallback is zero or negative.
        /// </summary>
        public const double DefaultCoverMm = 25.0;
        /// <summary>
        /// Distance beyond the opening edge at which GetSlabFaceZ samples the slab, so the probe
        /// lands on solid slab and not inside the hole.
        /// </summary>
        private const double SampleOffsetMm = 50.0;

        /// <summary>
        /// The floor's own cover parameter wins when it gives a positive length; otherwise the
        /// fallback in millimetres is used. The result is in internal units. A null floor skips
        /// straight to the fallback.
        /// </summary>
        public static double GetCover(Document document, Floor floor, bool top, double fallbackMm)
        {
            Parameter parameter = floor?.get_Parameter(top ? BuiltInParameter.CLEAR_COVER_TOP : BuiltInParameter.CLEAR_COVER_BOTTOM);
            if (parameter != null && parameter.HasValue)
            {
                if (parameter.StorageType == StorageType.ElementId)
                {
                    ElementId id = parameter.AsElementId();
                    // The cover parameter may hold a reference to a RebarCoverType element; its
                    // CoverDistance is used only if that element resolves and is positive.
                    if (id != null && id != ElementId.InvalidElementId && document.GetElement(id) is RebarCoverType type && type.CoverDistance > 0)
                    {
                        return type.CoverDistance;
                    }
                }
                else if (parameter.StorageType == StorageType.Double)
                {
                    // A plain length parameter is already in internal units, so it is returned
                    // unconverted.
                    double value = parameter.AsDouble();
                    if (value > 0)
                    {
                        return value;
                    }
                }
            }

            // Example: fallbackMm 30 gives 30 mm converted to feet; fallbackMm 0 gives the 25 mm
            // default instead.
            return MmToInternal(fallbackMm > 0 ? fallbackMm : DefaultCoverMm);
        }

        /// <summary>Pastki To'r o'qi Z (ichki, ft): slabFace + C + Di/2.</summary>
        public static double GetBottomBarAxisZ(Document document, Floor floor, ProemInfo proem, double barDiameter, double fallbackCoverMm)
        {
            // Example: bottom face at Z 0, cover 25 mm and a 12 mm bar give an axis 31 mm above
            // the face.
            return GetSlabFaceZ(floor, proem, false)
                 + GetCover(document, floor, false, fallbackCoverMm) + barDiameter / 2.0;
        }

        /// <summary>Yuqori To'r o'qi Z: slabFace − C − Di/2.</summary>
        public static double GetTopBarAxisZ(Document document, Floor floor, ProemInfo proem, double barDiameter, double fallbackCoverMm)
        {
            // Mirror of the bottom case: the axis lies below the top face by cover plus half a
            // diameter.
            return GetSlabFaceZ(floor, proem, true)
                 - GetCover(document, floor, true, fallbackCoverMm) - barDiameter / 2.0;
        }

        /// <summary>
        /// Perekrytie yuqori (pastki) yuzasining Z'i. Avval proem chetidan 50 mm
        /// tashqaridagi to'rt nuqta yuzalarga proyeksiyalanadi (1 mm aniqlik bilan);
        /// natija bo'lmasa — yuzalar triangulyatsiyasi, so'ng gabarit quti.
        /// </summary>
        public static double GetSlabFaceZ(Floor floor, ProemInfo proem, bool top)
        {
            if (floor == null)
            {
                throw new InvalidOperationException("Перекрытие топилмади.");
            }

            var faces = GetFaces(floor, top);

            // Probing needs a full local frame for the opening and at least one face; otherwise it
            // falls through to triangulation.
            if (proem != null && proem.Center != null && proem.AxisX != null && proem.AxisY != null && faces.Count > 0)
            {
                double off = MmToInternal(SampleOffsetMm);
                // Width and Length are added to an internal-unit offset, so they are taken as
                // internal lengths. Example: a 1000 mm wide opening is probed 550 mm either side
                // of the centre along AxisX.
                double hw = proem.Width / 2.0 + off;
                double hl = proem.Length / 2.0 + off;
                XYZ[] pts =
                {
                    proem.Center + proem.AxisX * hw,
                    proem.Center - proem.AxisX * hw,
                    proem.Center + proem.AxisY * hl,
                    proem.Center - proem.AxisY * hl,
                };

                // A projection counts only if it lands within 1 mm of the probe in plan. This
                // shows that the face really lies under or over that point, not that the nearest
                // point is on some other edge.
                double acceptFt = MmToInternal(1.0);
                // Sentinels: the top face keeps the highest hit and the bottom face the lowest; a
                // sentinel still present afterwards means no probe hit.
                double samples = top ? double.MinValue : double.MaxValue;
                foreach (XYZ s in pts)
                {
                    foreach (Face face in faces)
                    {
                        IntersectionResult hit;
                        // A face that cannot project the point is ignored rather than aborting the
                        // whole search.
                        try { hit = face.Project(s); } catch { continue; }
                        XYZ p = hit?.XYZPoint;
                        if (p == null) continue;
                        double dx = p.X - s.X, dy = p.Y - s.Y;
                        if (Math.Sqrt(dx * dx + dy * dy) > acceptFt) continue;
                        samples = top ? Math.Max(samples, p.Z) : Math.Min(samples, p.Z);
                    }
                }
                if (samples != double.MinValue && samples != double.MaxValue) return samples;
            }

            // Fallback: the extreme Z over every triangulated vertex of the chosen faces, ignoring
            // faces whose triangulation throws or yields no vertices.
            double slabFace = top ? double.MinValue : double.MaxValue;
            foreach (Face face in faces)
            {
                Mesh tri;
                try { tri = face.Triangulate(); } catch { continue; }
                if (tri?.Vertices == null) continue;
                foreach (XYZ v in tri.Vertices)
                {
                    if (v == null) continue;
                    slabFace = top ? Math.Max(slabFace, v.Z) : Math.Min(slabFace, v.Z);
                }
            }

            if (slabFace != double.MinValue && slabFace != double.MaxValue) return slabFace;

            // Last resort is the element's bounding box; an exception is thrown only if even that
            // is missing.
            BoundingBoxXYZ bb = floor.get_BoundingBox(null);
            if (bb == null)
            {
                throw new InvalidOperationException(top ? "Перекрытиенинг юқори юзаси топилмади." : "Перекрытиенинг пастки юзаси топилмади.");
            }

            return top ? bb.Max.Z : bb.Min.Z;
        }

        /// <summary>
        /// Turns the floor's top or bottom face references into Face objects. It returns an empty
        /// list if the lookup throws or returns null, and skips references that do not resolve to a
        /// Face.
        /// </summary>
        private static List<Face> GetFaces(Floor floor, bool top)
        {
            var result = new List<Face>();
            System.Collections.Generic.IList<Reference> refs;
            try { refs = top ? HostObjectUtils.GetTopFaces(floor) : HostObjectUtils.GetBottomFaces(floor); } catch { return result; }
            if (refs == null) return result;
            foreach (Reference r in refs)
            {
                if (floor.GetGeometryObjectFromReference(r) is Face f) result.Add(f);
            }
            return result;
        }

        /// <summary>
        /// Picks a bar type whose diameter equals diameterMm within 0.01 mm. Nominal diameter is
        /// tried first, and model diameter is used only when no nominal match exists. Returns null
        /// if neither matches.
        /// </summary>
        public static RebarBarType FindBarType(Document document, double diameterMm, string preferredName)
        {
            List<RebarBarType> all = new FilteredElementCollector(document)
                .OfClass(typeof(RebarBarType))
                .WhereElementIsElementType()
                .Cast<RebarBarType>()
                .ToList();

            bool DiameterMatches(RebarBarType x) =>
                Math.Abs(InternalToMm(x.BarNominalDiameter) - diameterMm) <= 0.01;
            bool DiameterMatchesModel(RebarBarType x) =>
                Math.Abs(InternalToMm(x.BarModelDiameter) - diameterMm) <= 0.01;

            List<RebarBarType> byNominal = all.Where(DiameterMatches).ToList();
            // The model-diameter list replaces the empty nominal list, so the rest of the method
            // works on whichever list matched.
            if (byNominal.Count == 0)
            {
                byNominal = all.Where(DiameterMatchesModel).ToList();
            }

            if (byNominal.Count == 0)
            {
                return null;
            }

            // A preferred name, compared case-insensitively, wins among the diameter matches; an
            // unmatched name is ignored rather than failing.
            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                RebarBarType byName = byNominal.FirstOrDefault(x => string.Equals(x.Name, preferredName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    return byName;
                }
            }

            // Without a name match the choice is deterministic: alphabetically first name, then
            // lowest element id as tie-break. Example: "A12" and "B12" both at 12 mm gives "A12".
            return byNominal.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Id.Value).First();
        }

        public static double MmToInternal(double millimeters)
        {
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        public static double InternalToMm(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters);
        }
    }
}
