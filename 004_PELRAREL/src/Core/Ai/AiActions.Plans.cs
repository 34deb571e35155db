/*
 * Creates rooms in closed, unoccupied wall loops on each chosen level inside one transaction, then
 * numbers, names and optionally tags them. Levels come from the document sorted by elevation and
 * may be narrowed by the action's level list. Plan options supply each level's view, phase and
 * base number. Rooms are counted, their areas are summed in square feet and turned into square
 * metres, and a one-line summary is returned. RayHits is a separate 2D ray-against-segment test.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelraRel._09_Arxitektura.XonalarniJoylash.Models;
using PelraRel._09_Arxitektura.XonalarniJoylash.Services;

namespace PelraRel.Core.Ai
{
    public static partial class AiActions
    {
        /// <summary>(mid, d) нури o сегментини кесиб ўтадими.</summary>
        static bool RayHits(XYZ mid, XYZ d, Line o)
        {
            // Solves mid + t·d = a + u·sdir in the XY plane with 2D cross products; Z is ignored.
            var a = o.GetEndPoint(0);
            var sdir = o.GetEndPoint(1) - a;
            var den = d.X * sdir.Y - d.Y * sdir.X;
            // A near-zero cross product means the ray and the segment are parallel, so there is no
            // single crossing point.
            if (System.Math.Abs(den) < 1e-9) return false;
            var q = (a - mid);
            double t = (q.X * sdir.Y - q.Y * sdir.X) / den;   // нур бўйича (ft)
            double u = (q.X * d.Y - q.Y * d.X) / den;          // сегмент бўйича (0..1)
            // t must exceed 0.05 so that a hit at or just behind the ray's own origin does not
            // count. u may stray slightly outside 0..1 so that a hit on an endpoint still counts.
            return t > 0.05 && u >= -1e-6 && u <= 1.000001;
        }

        // ── create_rooms (READ→WRITE: 31_Xonlar тамойили — ёпиқ контур →
        //   Room, ҳар бир сатҳда қатордан бошлаб рақамлаш, марка қўшиш) ──
        static bool CreateRooms(Autodesk.Revit.DB.Document doc, AiAction a, List<ElementId> created, out string result)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            if (Has(a, "levels"))
            {
                // Level names match ignoring case; a name with no matching level is dropped
                // without any error.
                var want = SplitList(Get(a, "levels"));
                levels = levels.Where(l => want.Any(n => string.Equals(n, l.Name,
                    System.StringComparison.OrdinalIgnoreCase))).ToList();
            }
            if (levels.Count == 0) { result = "сатҳ топилмади"; return false; }

            var options = LevelPlanService.GetOptions(doc);
            // Every option is selected before base numbers are assigned, so numbering spans all
            // levels even when the action narrows the list.
            foreach (var o in options) o.Selected = true;          // ҳамма сатҳ танланади
            FloorNumberResolver.AssignBaseNumbers(options);
            var allLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();

            var names = Has(a, "names") ? SplitList(Get(a, "names")) : new List<string>();
            var baseName = Has(a, "name") ? Get(a, "name") : "Помещение";
            // Tags are on by default and are off only when "tag" is given and reads as false.
            bool withTags = !Has(a, "tag") || Bool(a, "tag");
            var tagSym = RoomTagTypeService.GetOptions(doc).FirstOrDefault();
            var tagId = tagSym != null ? new ElementId(tagSym.TypeIdValue) : ElementId.InvalidElementId;

            int total = 0, tagged = 0, noPlan = 0;
            double area = 0;
            var parts = new List<string>();
            QuietWarnings q;
            using (var t = new Transaction(doc, "PelraRel AI — хоналар"))
            {
                // The warning collector is bound before Start, and its text is appended to the
                // result through WarnText.
                q = Quiet(t);
                t.Start();
                LinkRoomBoundingService.EnsureLoadedLinksAreRoomBounding(doc);
                foreach (var lvl in levels)
                {
                    var opt = options.FirstOrDefault(o => o.LevelIdValue == lvl.Id.Value);
                    var view = opt != null ? doc.GetElement(new ElementId(opt.ViewIdValue)) as ViewPlan : null;
                    var phase = view != null ? ActivePlanService.GetViewPhase(doc, view) : null;
                    // With no plan view or view phase, the last Phase the collector returns is
                    // used.
                    if (phase == null)
                        phase = new FilteredElementCollector(doc).OfClass(typeof(Phase)).Cast<Phase>().LastOrDefault();

                    var rooms = RoomCreationService.CreateRoomsInEmptyCircuits(doc, lvl, phase);
                    if (rooms.Count == 0) continue;
                    // Regenerate first so that Area reflects the new rooms; before that, rooms in
                    // duplicate or degenerate loops cannot be found by area.
                    doc.Regenerate();
                    foreach (var dup in rooms.Where(z => z.Area < 1e-6).ToList())
                    {
                        doc.Delete(dup.Id);
                        rooms.Remove(dup);
                    }
                    if (rooms.Count == 0) continue;

                    // Fallback when no option or base number is available: levels below −0.01 ft
                    // get 0, and others get 100 × (count of non-negative levels below this one +
                    // 1). With levels at −3, 0, 3.3 and 6.6 ft, the 6.6 level counts 0 and 3.3, so
                    // it gets 300.
                    int baseNumber = opt != null && opt.BaseNumber >= 0 ? opt.BaseNumber
                        : (lvl.Elevation < -0.01 ? 0
                            : (allLevels.Count(l => l.Elevation >= -0.01 && l.Elevation < lvl.Elevation - 0.01) + 1) * 100);
                    RoomNumberingService.NumberRooms(doc, baseNumber, rooms, RoomOrderMode.Clockwise);
                    // Names go out in ordinal order of room number, so "110" sorts before "19".
                    // Extra rooms beyond the names list get baseName.
                    var ordered = rooms.OrderBy(r => r.Number, System.StringComparer.Ordinal).ToList();
                    for (int i = 0; i < ordered.Count; i++)
                        ordered[i].Name = i < names.Count ? names[i] : baseName;

                    foreach (var r in rooms) { created.Add(r.Id); area += r.Area; }
                    total += rooms.Count;
                    parts.Add("«" + lvl.Name + "»: " + rooms.Count + " (" + ordered.First().Number + "…" + ordered.Last().Number + ")");

                    if (withTags)
                    {
                        // Марка фақат уша сатҳ/режа устига — 31_Xonlar бир қават ~ бир план
                        var plansLvl = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                                        && v.GenLevel != null && v.GenLevel.Id == lvl.Id).ToList();
                        // A level with no non-template floor plan gets no tags and adds to the
                        // count reported in the summary.
                        if (plansLvl.Count == 0) noPlan++;
                        foreach (var v in plansLvl)
                            tagged += RoomTagService.CreateTags(doc, v, rooms, tagId, out _);
                    }
                }
                t.Commit();
            }

            // Zero rooms on every level counts as a failure, even though the transaction was
            // committed.
            if (total == 0)
            {
                result = "ёпиқ контур топилмади (деворлар туташмаган ёки хоналар аввалдан бор)";
                return false;
            }
            // Square feet to square metres: 1000 ft² × 0.3048² ≈ 92.9 m².
            double m2 = area * 0.3048 * 0.3048;
            result = total + " та хона (" + string.Join(", ", parts) + "), жами "
                     + m2.ToString("0.0", CultureInfo.InvariantCulture) + " м²"
                     + (withTags ? "; " + tagged + " та марка"
                        + (noPlan > 0 ? " (" + noPlan + " сатҳда «План этажа» йўқ — create_plans kind=floor)" : "") : "")
                     + WarnText(q);
            return true;
        }
    }
}
