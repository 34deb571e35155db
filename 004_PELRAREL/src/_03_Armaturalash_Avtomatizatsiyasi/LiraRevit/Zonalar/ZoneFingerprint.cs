/*
 * Decides, between a previous and a new calculation, which automatic rebar to keep, replace, add
 * or remove. ZoneFingerprint turns a zone and its layer background into a pipe-separated string;
 * its first five parts (layer and corners divided by 10 and rounded) parse back into a coarse
 * rectangle. ZoneUpdatePlanner.Plan groups existing rebars by fingerprint and matches each new
 * zone first by identical string, then by rectangle overlap on the same layer. It records every
 * outcome as a ZoneUpdateItem in a ZoneUpdatePlan. The plan then yields the ids to delete and the
 * zones and edges to place, which LiraZoneStore.Apply consumes, and a one-line count summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>
    /// Smart update uchun tavsif barmog'i: zonani ifodalovchi raqamlar
    /// (qatlam, hudud, diametr, oraliqdagi sterjenlar soni, uzunlik va
    /// fon armaturasi). Koordinatalar 10 lik qadamga yaxlitlanadi.
    /// </summary>
    public static class ZoneFingerprint
    {
        /// <summary>
        /// Divides by 10 and rounds with Math.Round's default to-even midpoint rule: 1234 gives
        /// "123", 1235 gives "124", 1245 gives "124". Coordinates that land in the same step
        /// therefore compare equal.
        /// </summary>
        private static string R(double v)
        {
            return Math.Round(v / 10.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Part order is fixed because TryParse reads the first five parts by position; a null
        /// background writes "0|0" for its diameter and step.
        /// </summary>
        public static string Make(SlabZone z, LayerBackground bg)
        {
            return string.Join("|",
                z.Layer,
                R(z.X0), R(z.Y0), R(z.X1), R(z.Y1),
                ZoneMath.F(z.Dia, "0"),
                z.BarsPerGap,
                ZoneMath.F(z.BarLength, "0"),
                bg != null ? ZoneMath.F(bg.Dia, "0") : "0",
                bg != null ? ZoneMath.F(bg.Step, "0") : "0");
        }

        /// <summary>
        /// Reverses the first five parts of Make; coordinates come back multiplied by 10 (part
        /// "123" gives 1230), so they are accurate only to the rounding step.
        /// </summary>
        public static bool TryParse(string fp,
                                    out SlabLayer layer,
                                    out double x0, out double y0,
                                    out double x1, out double y1)
        {
            layer = SlabLayer.XD;
            x0 = y0 = x1 = y1 = 0;
            // Returns false for an empty string, fewer than five parts, an unknown layer name or a
            // non-numeric coordinate.
            if (string.IsNullOrEmpty(fp)) return false;
            string[] p = fp.Split('|');
            if (p.Length < 5) return false;
            if (!Enum.TryParse(p[0], out layer)) return false;
            if (!double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double a)) return false;
            if (!double.TryParse(p[2], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double b)) return false;
            if (!double.TryParse(p[3], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double c)) return false;
            if (!double.TryParse(p[4], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double d)) return false;
            x0 = a * 10.0; y0 = b * 10.0;
            x1 = c * 10.0; y1 = d * 10.0;
            // A degenerate rectangle also returns false, which leaves the group out of overlap
            // matching in Plan.
            return x1 > x0 && y1 > y0;
        }
    }

    /// <summary>Eski (PelraRel belgili) avtomatik armatura: kodi, tavsif barmog'i
    /// (PelraRel Checksum) va Rebar Id lari. Belgisiz PelraRel loyihalari uchun
    /// kod Mark orqali qaytadi.</summary>
    public sealed class ExistingZoneRebar
    {
        public long RebarId;
        public string Code = "";
        /// <summary>
        /// Empty when the rebar was found only by its Mark, which the planner treats as Legacy.
        /// </summary>
        public string Fingerprint = "";
        public string CalculationId = "";
    }

    public sealed class ZoneUpdateItem
    {
        public ZoneUpdateAction Action;
        public SlabZone NewZone;           // Unchanged/Changed/Added
        public EdgeItem Edge;              // chet elementi
        /// <summary>
        /// Removed and Legacy items have neither NewZone nor Edge, so their Code falls back to
        /// OldCode.
        /// </summary>
        public string Code => NewZone != null ? NewZone.Code
                            : Edge != null ? Edge.Code : OldCode;
        public string OldCode = "";
        public string OldFingerprint = "";
        /// <summary>
        /// Plan assigns the matched group's own list here, not a copy.
        /// </summary>
        public List<long> OldRebarIds = new List<long>();
        /// <summary>
        /// Apply stores this value as the Checksum of retagged and newly placed rebars.
        /// </summary>
        public string NewFingerprint = "";
    }

    public sealed class ZoneUpdatePlan
    {
        public List<ZoneUpdateItem> Items = new List<ZoneUpdateItem>();
        /// <summary>
        /// Plan never sets this; the caller fills it, and Summary reports it.
        /// </summary>
        public int ManualRebars;           // tegilmagan qo'lda arma

        public int Count(ZoneUpdateAction a)
        {
            return Items.Count(i => i.Action == a);
        }

        /// <summary>O'chirilishi kerak bo'lgan eski armaturalar Id lari.</summary>
        public List<long> ToDelete(bool removeObsolete)
        {
            // Changed and Legacy ids are always deleted, Removed ids only when removeObsolete is
            // set, Unchanged and Added ids never; Distinct deletes an id listed in two items only
            // once.
            return Items.Where(i => i.Action == ZoneUpdateAction.Changed ||
                                    i.Action == ZoneUpdateAction.Legacy ||
                                    (removeObsolete && i.Action == ZoneUpdateAction.Removed))
                        .SelectMany(i => i.OldRebarIds).Distinct().ToList();
        }

        public List<SlabZone> ToPlace()
        {
            // Only zone items that need new rebar; Unchanged zones are retagged instead.
            return Items.Where(i => i.NewZone != null &&
                                    (i.Action == ZoneUpdateAction.Changed ||
                                     i.Action == ZoneUpdateAction.Added))
                        .Select(i => i.NewZone).ToList();
        }

        public List<EdgeItem> ToPlaceEdges()
        {
            // Plan sets no Edge, so edge items must come from other code, for example through
            // Merge.
            return Items.Where(i => i.Edge != null &&
                                    (i.Action == ZoneUpdateAction.Changed ||
                                     i.Action == ZoneUpdateAction.Added))
                        .Select(i => i.Edge).ToList();
        }

        public void Merge(ZoneUpdatePlan other)
        {
            // Appends the other plan's items only; its ManualRebars is not added.
            if (other != null) Items.AddRange(other.Items);
        }

        public string Summary()
        {
            // The Legacy part appears only when at least one Legacy item exists.
            return "ўзгармаган " + Count(ZoneUpdateAction.Unchanged) +
                   ", ўзгарган " + Count(ZoneUpdateAction.Changed) +
                   ", янги " + Count(ZoneUpdateAction.Added) +
                   ", кераксиз " + Count(ZoneUpdateAction.Removed) +
                   (Count(ZoneUpdateAction.Legacy) > 0
                        ? ", эски (изсиз) " + Count(ZoneUpdateAction.Legacy) : "") +
                   "; қўлда қўйилган арматура (тегилмайди): " + ManualRebars;
        }
    }

    public static class ZoneUpdatePlanner
    {
        /// <summary>Eski avtomatik armaturalarni yangi hisob bilan solishtiradi.
        /// Birinchi o'tish — barmoq bo'yicha aniq moslik; ikkinchi o'tish —
        /// shu qatlamdagi IoU bo'yicha moslik: chegarasi ozgina siljigan zona
        /// o'zgargan deb almashtiriladi, yangi deb takror qo'yilmaydi.</summary>
        public static ZoneUpdatePlan Plan(IEnumerable<ExistingZoneRebar> existing,
                                          IEnumerable<SlabZone> newZones,
                                          LayerBackground[] bg,
                                          double minIoU = 0.30)
        {
            // minIoU is the smallest overlap ratio for which a moved zone replaces old rebar
            // instead of being added beside it.
            ZoneUpdatePlan plan = new ZoneUpdatePlan();
            // A null existing list is treated as empty, so every new zone becomes Added.
            List<ExistingZoneRebar> ex = (existing ?? Enumerable.Empty<ExistingZoneRebar>()).ToList();

            // 1) Tavsif barmog'isiz eski PelraRel — o'chirib almashtiriladi
            foreach (IGrouping<string, ExistingZoneRebar> g in ex
                         .Where(o => string.IsNullOrEmpty(o.Fingerprint))
                         .GroupBy(o => o.Code))
            {
                // One Legacy item per code however many rebars share it; these never match a new
                // zone, so that zone is placed as Added.
                plan.Items.Add(new ZoneUpdateItem
                {
                    Action = ZoneUpdateAction.Legacy,
                    OldCode = g.Key,
                    OldRebarIds = g.Select(o => o.RebarId).ToList(),
                });
            }

            // 2) Tavsif bor eski armaturalar — barmoq bo'yicha guruhlash
            List<OldGroup> olds = ex.Where(o => !string.IsNullOrEmpty(o.Fingerprint))
                .GroupBy(o => o.Fingerprint)
                .Select(g => new OldGroup
                {
                    Fingerprint = g.Key,
                    Code = g.First().Code,
                    Ids = g.Select(o => o.RebarId).ToList(),
                }).ToList();

            // Each group's rectangle is parsed once; groups that fail parsing can still match a
            // new zone by identical fingerprint string.
            foreach (OldGroup o in olds)
            {
                o.Valid = ZoneFingerprint.TryParse(o.Fingerprint, out SlabLayer l,
                        out double ax0, out double ay0, out double ax1, out double ay1);
                o.Layer = l; o.X0 = ax0; o.Y0 = ay0; o.X1 = ax1; o.Y1 = ay1;
            }

            List<SlabZone> unmatched = new List<SlabZone>();
            foreach (SlabZone z in newZones ?? Enumerable.Empty<SlabZone>())
            {
                // bg is indexed by the layer's integer value, so it must hold an entry for every
                // layer that occurs; a null bg writes zero background parts.
                string fp = ZoneFingerprint.Make(z, bg != null ? bg[(int)z.Layer] : null);
                // Each old group is consumed at most once: when two new zones share one
                // fingerprint, the first becomes Unchanged and the second goes on to overlap
                // matching.
                OldGroup same = olds.FirstOrDefault(g => !g.Used && g.Fingerprint == fp);
                if (same != null)
                {
                    same.Used = true;
                    plan.Items.Add(new ZoneUpdateItem
                    {
                        Action = ZoneUpdateAction.Unchanged, NewZone = z, NewFingerprint = fp,
                        OldCode = same.Code, OldFingerprint = same.Fingerprint, OldRebarIds = same.Ids,
                    });
                }
                else
                {
                    unmatched.Add(z);
                }
            }

            // 3) Qolganlarni IoU orqali assotsiatsiya: chegarasi ozgina siljigan
            //    zona shu hududdagi eski armaturani almashtiradi va yangi
            //    barmoq bilan qayta qo'yiladi, bir xil hudud ikki marta ko'rinmaydi.
            foreach (SlabZone z in unmatched)
            {
                string fp = ZoneFingerprint.Make(z, bg != null ? bg[(int)z.Layer] : null);
                OldGroup best = null;
                // Starting bestIoU at minIoU admits only overlaps at or above the threshold; with
                // >=, ties go to the later group. New 0–100×0–100 against old 20–100×0–100 gives
                // 8000/10000 = 0.8, so Changed; against old 60–160 it gives 4000/16000 = 0.25, so
                // Added.
                double bestIoU = minIoU;
                foreach (OldGroup o in olds.Where(g => !g.Used && g.Valid && g.Layer == z.Layer))
                {
                    double iou = IoU(z.X0, z.Y0, z.X1, z.Y1, o.X0, o.Y0, o.X1, o.Y1);
                    if (iou >= bestIoU) { bestIoU = iou; best = o; }
                }
                // Matching is greedy in input order, so an earlier zone can take a group that a
                // later zone overlaps more.
                if (best != null)
                {
                    best.Used = true;
                    plan.Items.Add(new ZoneUpdateItem
                    {
                        Action = ZoneUpdateAction.Changed, NewZone = z, NewFingerprint = fp,
                        OldCode = best.Code, OldFingerprint = best.Fingerprint, OldRebarIds = best.Ids,
                    });
                }
                else
                {
                    plan.Items.Add(new ZoneUpdateItem
                    {
                        Action = ZoneUpdateAction.Added, NewZone = z, NewFingerprint = fp,
                    });
                }
            }

            // 4) Hisoblanmay qolgan eski armaturalar — kerakmas deb belgilanadi
            foreach (OldGroup o in olds.Where(g => !g.Used))
            {
                // Old groups left unmatched become Removed; ToDelete removes them only when asked.
                plan.Items.Add(new ZoneUpdateItem
                {
                    Action = ZoneUpdateAction.Removed,
                    OldCode = o.Code, OldFingerprint = o.Fingerprint, OldRebarIds = o.Ids,
                });
            }
            return plan;
        }

        /// <summary>Yuzalarning kesishuvi / birlashmasi (kesishmagan: 0).</summary>
        public static double IoU(double ax0, double ay0, double ax1, double ay1,
                                 double bx0, double by0, double bx1, double by1)
        {
            // Negative extents are clamped to 0 so that disjoint rectangles give zero
            // intersection.
            double ix = Math.Max(0, Math.Min(ax1, bx1) - Math.Max(ax0, bx0));
            double iy = Math.Max(0, Math.Min(ay1, by1) - Math.Max(ay0, by0));
            double inter = ix * iy;
            double union = (ax1 - ax0) * (ay1 - ay0) + (bx1 - bx0) * (by1 - by0) - inter;
            // A union of zero (both rectangles degenerate) returns 0 instead of dividing by zero.
            return union > 0 ? inter / union : 0;
        }

        /// <summary>
        /// Used stops a group from matching twice; Valid marks whether the rectangle fields hold
        /// parsed values.
        /// </summary>
        private sealed class OldGroup
        {
            public string Fingerprint, Code;
            public List<long> Ids;
            public bool Used;
            public bool Valid;
            public SlabLayer Layer;
            public double X0, Y0, X1, Y1;
        }
    }
}
