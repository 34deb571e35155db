/*
 * Builds constructive reinforcement demands for model elements whose Comments mark them as LIRA
 * elements. Demands walks distinct ids, reads the LIRA name from each element and dispatches by
 * category. Columns and beams get minimal-percentage steel areas, which LiraDesign.Design then
 * processes. Walls, floors and foundations copy a mesh from the LIRA defaults. A per-element
 * exception becomes a note and does not abort the loop. Describe turns the same defaults into a
 * text summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.Devor.Models;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit
{
    /// <summary>
    /// Модел элементлари учун конструктив арматура талаби: плита/фундамент ва девор — ЛИРА файлидаги
    /// конструктив тўр бўйича, колонна ва балка — минимал армирлаш фоизи бўйича.
    /// </summary>
    public static class LiraModelReinforcement
    {
        /// <summary>
        /// Subtracted directly from section sizes to get the effective depth, so those sizes are
        /// treated as millimetres.
        /// </summary>
        private const double CoverMm = 40.0;

        public static List<LiraHostDemand> Demands(Document doc, IEnumerable<ElementId> ids,
            LirRebarDefaults defs, LiraSettings s, List<string> notes)
        {
            List<LiraHostDemand> list = new List<LiraHostDemand>();
            // Distinct means a repeated id yields only one demand.
            foreach (ElementId id in ids.Distinct())
            {
                Element e = doc.GetElement(id);
                // Elements without a category are skipped; an element with no LIRA name still goes
                // on, and its null name is passed as an empty string to Section.
                if (e == null || e.Category == null) continue;
                string name = LiraName(e);
                long cat = e.Category.Id.Value;
                try
                {
                    LiraHostDemand item = null;
                    if (cat == (long)BuiltInCategory.OST_StructuralColumns) item = Column(e, name, s);
                    else if (cat == (long)BuiltInCategory.OST_StructuralFraming) item = Beam(e, name, s);
                    else if (cat == (long)BuiltInCategory.OST_Walls) item = Wall(e, defs);
                    else if (cat == (long)BuiltInCategory.OST_Floors) item = Mesh(e, defs, LiraEntity.Slab);
                    else if (cat == (long)BuiltInCategory.OST_StructuralFoundation) item = Mesh(e, defs, LiraEntity.Foundation);
                    // A null result (section not parsed, or no matching mesh in defs) is dropped
                    // without a note.
                    if (item != null) list.Add(item);
                }
                catch (Exception ex) { notes.Add("ID " + id.Value + ": " + ex.Message); }
            }
            // These notes are added whenever the mesh is missing, even if no wall or floor was
            // among the ids.
            if (defs.Plate == null) notes.Add("ЛИРА файлида плита учун конструктив арматура (SPMd) топилмади — плиталар модул созламаси бўйича.");
            if (defs.Wall == null) notes.Add("ЛИРА файлида девор учун конструктив арматура (SWd) топилмади — деворлар модул созламаси бўйича.");
            return list;
        }

        /// <summary>Модельдаги ЛИРА элементлари: «Комментарии» «LIRA: » билан бошланган колонна, балка, девор, плита ва фундаментлар.</summary>
        public static List<ElementId> ExistingLiraElements(Document doc)
        {
            // These are the same five categories that Demands dispatches on; only instances are
            // kept, and only those whose Comments carry the "LIRA: " prefix.
            var cats = new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Walls,
                               BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation };
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(cats))
                .Where(e => LiraName(e) != null).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Returns the Comments text after the 6-character "LIRA: " prefix, so "LIRA: abc" gives
        /// "abc"; returns null when the parameter is missing, empty or lacks the prefix.
        /// </summary>
        private static string LiraName(Element e)
        {
            Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            string text = p != null ? p.AsString() : null;
            if (text == null || !text.StartsWith("LIRA: ")) return null;
            return text.Substring(6);
        }

        /// <summary>
        /// Computes minimal steel from slenderness. For a 400x400 section 3 m tall: radius =
        /// 0.289*400 = 115.6, lambda ≈ 26, mu = 0.001 + 9/70*0.0015 ≈ 0.00119, so AS1 =
        /// 0.00119*400*360 ≈ 171 mm².
        /// </summary>
        private static LiraHostDemand Column(Element e, string name, LiraSettings s)
        {
            double width, depth;
            if (!LiraModelAnalyzer.Section(name ?? string.Empty, out width, out depth)) return null;
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            // Revit lengths are in feet, and 304.8 converts them to mm; without a bounding box a
            // 3000 mm height is assumed.
            double lengthMm = box != null ? (box.Max.Z - box.Min.Z) * 304.8 : 3000;
            double radius = 0.289 * Math.Min(width, depth);
            double lambda = lengthMm / radius;
            // Минимал 0,1%, λ>17 бўлса чизиқли интерполяция — λ=87 дан бошлаб 0,25%.
            double mu = lambda <= 17 ? 0.001 : lambda >= 87 ? 0.0025 : 0.001 + (lambda - 17) / 70.0 * 0.0015;
            LiraRow row = new LiraRow { Entity = LiraEntity.Column };
            double need;
            // AS1 and AS2 get mu·width·(depth−cover), and AS3 and AS4 get the same with the sides
            // swapped, so both faces in each direction carry equal demand.
            row.AS2 = row.AS1 = need = mu * width * (depth - LiraModelReinforcement.CoverMm);
            row.AS4 = row.AS3 = need = mu * depth * (width - LiraModelReinforcement.CoverMm);
            LiraHostDemand item = new LiraHostDemand { Entity = LiraEntity.Column, Host = e };
            item.Rows.Add(row);
            // DemandText is read after Design, so whatever text Design leaves is kept after the
            // constructive prefix.
            LiraDesign.Design(item, s);
            item.DemandText = "конструктив μ=" + (mu * 100).ToString("0.##") + "% (λ=" + lambda.ToString("0") +
                "), ҳисобсиз; " + item.DemandText;
            return item;
        }

        /// <summary>
        /// Beams get a flat 0.1 % on both AS1 and AS2 with no slenderness term; a 300x600 section
        /// gives 0.001*300*560 = 168.
        /// </summary>
        private static LiraHostDemand Beam(Element e, string name, LiraSettings s)
        {
            double width, height;
            if (!LiraModelAnalyzer.Section(name ?? string.Empty, out width, out height)) return null;
            LiraRow row = new LiraRow { Entity = LiraEntity.Beam };
            row.AS1 = row.AS2 = 0.001 * width * (height - CoverMm);
            LiraHostDemand item = new LiraHostDemand { Entity = LiraEntity.Beam, Host = e };
            item.Rows.Add(row);
            LiraDesign.Design(item, s);
            item.DemandText = "конструктив 0,1 %, ҳисобсиз; " + item.DemandText;
            return item;
        }

        /// <summary>
        /// Collapses the two wall faces into one bar per direction: the larger diameter and the
        /// smaller positive step, so the stronger face governs. X becomes horizontal and Y becomes
        /// vertical. The demand is marked Ok without going through design.
        /// </summary>
        private static LiraHostDemand Wall(Element e, LirRebarDefaults defs)
        {
            LirMesh m = defs.Wall;
            if (m == null) return null;
            LiraWallProposal p = new LiraWallProposal
            {
                HorizontalDiameterMm = Math.Max(m.XTopDia, m.XBotDia),
                HorizontalStepMm = MinStep(m.XTopStep, m.XBotStep),
                VerticalDiameterMm = Math.Max(m.YTopDia, m.YBotDia),
                VerticalStepMm = MinStep(m.YTopStep, m.YBotStep)
            };
            LiraHostDemand item = new LiraHostDemand();
            item.Entity = LiraEntity.Wall;
            item.Host = e;
            item.Proposal = p;
            item.Ok = true;
            item.Status = "ЛИРА конструктив арматураси";
            item.DemandText = "ЛИРА: " + m.Text;
            item.ProposalText = "вертикал Ø" + p.VerticalDiameterMm + "/" + p.VerticalStepMm +
                "; горизонтал Ø" + p.HorizontalDiameterMm + "/" + p.HorizontalStepMm;
            return item;
        }

        /// <summary>
        /// Floors and foundations both use the plate mesh as it stands. A top layer is requested
        /// only if a top diameter is positive. ProposalText shows only the X direction of each
        /// face.
        /// </summary>
        private static LiraHostDemand Mesh(Element e, LirRebarDefaults defs, LiraEntity entity)
        {
            LirMesh m = defs.Plate;
            if (m == null) return null;
            LiraMeshProposal p = new LiraMeshProposal
            {
                BottomXDiameterMm = m.XBotDia, BottomXStepMm = m.XBotStep,
                BottomYDiameterMm = m.YBotDia, BottomYStepMm = m.YBotStep,
                TopXDiameterMm = m.XTopDia, TopXStepMm = m.XTopStep,
                TopYDiameterMm = m.YTopDia, TopYStepMm = m.YTopStep,
                TopNeeded = m.XTopDia > 0 || m.YTopDia > 0
            };
            LiraHostDemand item = new LiraHostDemand();
            item.Entity = entity;
            item.Host = e;
            item.Proposal = p;
            item.Ok = true;
            item.Status = "ЛИРА конструктив арматураси";
            item.DemandText = "ЛИРА: " + m.Text;
            item.ProposalText = "пастки Ø" + p.BottomXDiameterMm + "/" + p.BottomXStepMm + "; юқори Ø" +
                p.TopXDiameterMm + "/" + p.TopXStepMm;
            return item;
        }

        /// <summary>
        /// A non-positive step counts as absent: MinStep(0,150) = 150 and MinStep(200,150) = 150;
        /// if both are non-positive, b is returned.
        /// </summary>
        private static double MinStep(double a, double b)
        {
            if (a <= 0) return b;
            if (b <= 0) return a;
            return Math.Min(a, b);
        }

        /// <summary>
        /// Returns a multi-line summary; the concrete list is capped at its first 8 names, and a
        /// missing mesh is reported as falling back to module settings.
        /// </summary>
        public static string Describe(LirRebarDefaults d)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(d.RebarClass)) lines.Add("Арматура синфи: " + d.RebarClass);
            if (d.Concrete.Count > 0) lines.Add("Бетон: " + string.Join(", ", d.Concrete.Take(8)));
            lines.Add("Плиталар, фундамент: " + (d.Plate != null ? d.Plate.Text : "йўқ (модул созламаси)"));
            lines.Add("Деворлар: " + (d.Wall != null ? d.Wall.Text : "йўқ (модул созламаси)"));
            lines.Add("Колонна, балка: ҳисоб натижаси файлда йўқ — СП 63 бўйича минимал (конструктив)");
            return string.Join("\n", lines);
        }
    }
}
