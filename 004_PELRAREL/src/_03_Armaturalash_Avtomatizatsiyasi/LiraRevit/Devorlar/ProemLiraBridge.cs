/*
 * Links Revit openings to a wall reinforcement demand from a LIRA export, and then raises the
 * opening rebar counts in the stored settings to meet that demand. Run asks the user for export
 * files and projects each opening's bounding box onto its host wall's axis and elevation in
 * millimetres. It takes the largest vertical and horizontal As among LIRA points near the opening
 * and converts those per-metre values into mm² per opening face. Apply takes Run's dictionary,
 * keyed by opening ElementId, and writes cloned, raised settings into the store's individual
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Models;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.DopArmaturaProem.Settings;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Devorlar
{
    /// <summary>
    /// ДАП (ойна/эшик) билан деворнинг ЛИРА экспортидаги Asв/Asг талаби орасидаги боғловчи.
    /// </summary>
    public static class ProemLiraBridge
    {
        private const double Ft = 304.8;     // фут → мм
        /// <summary>
        /// Used twice: as the search margin around the opening, and as the per-metre divisor that
        /// turns mm²/m into mm² over a strip.
        /// </summary>
        private const double ZoneMm = 1000d; // проём атрофидаги зона, мм

        /// <summary>
        /// Деворлар учун ЛИРА экспорт файлларини танлатиб, ҳар бир проём атрофидаги
        /// нуқталардан энг катта Asв/Asг олинади ва ҳар бир томон учун мм² талаби ҳисобланади.
        /// </summary>
        public static Dictionary<ElementId, ProemLiraDemand> Run(Document doc, IList<ProemInfo> proems,
            IWin32Window owner, out string summary)
        {
            summary = null;
            // Several openings can share one wall, so walls are deduplicated by Id before inputs
            // are collected.
            var walls = proems.Select(p => doc.GetElement(p.HostWallId) as Wall)
                .Where(w => w != null).GroupBy(w => w.Id).Select(g => g.First()).ToList();
            if (walls.Count == 0) return null;

            var cfg = LiraSettings.Load();
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = Core.Localization.Lang.Pick(
                    "LIRA универсал экспорти (деворлар)",
                    "Универсальный экспорт ЛИРА (стены)");
                dlg.Filter = "LIRA (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|*.*|*.*";
                dlg.Multiselect = true;
                // A bad saved path only loses the initial directory; the exception is swallowed so
                // the dialog still opens.
                try { if (!string.IsNullOrEmpty(cfg.FilePath)) dlg.InitialDirectory = Path.GetDirectoryName(cfg.FilePath); } catch { }
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                var files = dlg.FileNames.ToList();
                // With multiselect, FileName holds one selected file, and only that path is saved
                // for the next run.
                cfg.FilePath = dlg.FileName;
                cfg.Save();

                var skipped = new List<string>();
                var inputs = LiraWallFloorsCommand.CollectInputs(doc, walls, cfg, files, skipped);

                var result = new Dictionary<ElementId, ProemLiraDemand>();
                var notes = new List<string>();
                foreach (var pr in proems)
                {
                    var wall = doc.GetElement(pr.HostWallId) as Wall;
                    var inp = wall == null ? null
                        : inputs.FirstOrDefault(i => i.Key == wall.Id.Value.ToString());
                    if (inp == null || pr.BoundingBox == null) continue;

                    // devor o'qi bo'ylab koordinata (o'q boshidan), mm
                    var lc = (wall.Location as LocationCurve).Curve;
                    var p0 = lc.GetEndPoint(0);
                    var dir = (lc.GetEndPoint(1) - p0).Normalize();
                    // Plan projection onto the wall direction, measured from the curve's start
                    // point and converted to mm; Z is ignored here.
                    Func<XYZ, double> along = q => ((q.X - p0.X) * dir.X + (q.Y - p0.Y) * dir.Y) * Ft;

                    var b = pr.BoundingBox;
                    var corners = new[] {
                        new XYZ(b.Min.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0),
                        new XYZ(b.Min.X, b.Max.Y, 0), new XYZ(b.Max.X, b.Max.Y, 0) };
                    // Projecting all four plan corners and taking the min and max gives the
                    // opening's extent along the wall whatever the box orientation.
                    var a0 = corners.Min(along);
                    var a1 = corners.Max(along);
                    var z0 = b.Min.Z * Ft;
                    var z1 = b.Max.Z * Ft;
                    var width = a1 - a0;
                    var height = z1 - z0;

                    // проём атрофидаги ZoneMm зонасига тушган ЛИРА нуқталари
                    var pts = inp.Points.Where(q =>
                        q[0] >= a0 - ZoneMm && q[0] <= a1 + ZoneMm
                        && q[1] >= z0 - ZoneMm && q[1] <= z1 + ZoneMm).ToList();
                    // The opening gets no entry in the result, so Apply leaves its settings
                    // untouched.
                    if (pts.Count == 0)
                    {
                        notes.Add($"{pr.CategoryName} {pr.ElementId.Value}" +
                            Core.Localization.Lang.Pick(": атрофида ЛИРА нуқтаси йўқ", ": рядом нет точек ЛИРА"));
                        continue;
                    }

                    var d = new ProemLiraDemand
                    {
                        Points = pts.Count,
                        AsVert = pts.Max(q => q[2]),
                        AsHor = pts.Max(q => q[3])
                    };
                    // Half the opening width times the per-metre area gives the area each side
                    // must carry. Example: Asв 500 mm²/m and width 1200 mm give 500 × 600 / 1000 =
                    // 300 mm².
                    d.VertSideMm2 = d.AsVert * (width / 2d) / ZoneMm;
                    d.TopMm2 = d.AsHor * (height / 2d) / ZoneMm;
                    // Doors have no bottom bars, so their bottom demand is zero, and Raise then
                    // skips it.
                    d.BottomMm2 = pr.ProemType == ProemType.Window ? d.TopMm2 : 0d;
                    d.Text = $"{pr.CategoryName} {pr.ElementId.Value} ({width:0}×{height:0}): "
                        + $"ЛИРА Asв {d.AsVert:0}, Asг {d.AsHor:0}" + Core.Localization.Lang.Pick(" мм²/м → ҳар юзага: ён ", " мм²/м → на грань: бок ")
                        + $"{d.VertSideMm2:0}" + Core.Localization.Lang.Pick(", тепа ", ", верх ") + $"{d.TopMm2:0}"
                        + (d.BottomMm2 > 0d ? Core.Localization.Lang.Pick(", паст ", ", низ ") + $"{d.BottomMm2:0}" : "")
                        + " мм²";
                    result[pr.ElementId] = d;
                    notes.Add(d.Text);
                }

                // At most three skipped-input messages come first, followed by one note per
                // opening.
                summary = string.Join("\n", skipped.Take(3).Concat(notes));
                return result;
            }
        }

        /// <summary>Ҳисобланган талаб мм² га етарли бўлиши учун стерженлар донасини оширади.</summary>
        public static List<string> Apply(Document doc, ProemSettingsStore store,
            IEnumerable<ProemInfo> proems, Dictionary<ElementId, ProemLiraDemand> lira)
        {
            var changes = new List<string>();
            // A cancelled or empty Run yields null, which means no changes.
            if (lira == null) return changes;
            foreach (var pr in proems)
            {
                if (!lira.TryGetValue(pr.ElementId, out var d)) continue;
                var s = store.GetSettings(pr);
                if (s == null) continue;
                var lines = new List<string>();
                // A door whose DoorSettings is null falls through to the window branch when
                // WindowSettings is present.
                if (pr.ProemType == ProemType.Door && s.DoorSettings != null)
                {
                    // Raise changes Count in place, so it works on copies. The copies are then
                    // stored as this opening's individual settings.
                    var ds = CloneDoor(s.DoorSettings);
                    Raise(doc, ds.Vertical, d.VertSideMm2, "ён", lines);
                    Raise(doc, ds.TopHorizontal, d.TopMm2, "тепа", lines);
                    s.DoorSettings = ds;
                }
                else if (s.WindowSettings != null)
                {
                    var ws = CloneWindow(s.WindowSettings);
                    Raise(doc, ws.Vertical, d.VertSideMm2, "ён", lines);
                    Raise(doc, ws.TopHorizontal, d.TopMm2, "тепа", lines);
                    Raise(doc, ws.BottomHorizontal, d.BottomMm2, "паст", lines);
                    s.WindowSettings = ws;
                }
                // Settings are stored even when nothing was raised, so the opening always ends up
                // with an individual entry.
                store.IndividualSettings[pr.ElementId] = s;
                changes.Add(pr.CategoryName + " " + pr.ElementId.Value + ": " + (lines.Count > 0
                    ? string.Join(", ", lines)
                    : Core.Localization.Lang.Pick("ойнадаги сон етарли", "количества из окна достаточно")));
            }

            return changes;
        }

        private static void Raise(Document doc, RebarParameterSettings r, double reqMm2, string side, List<string> changes)
        {
            // A zero or negative demand, such as a door's bottom demand, leaves the setting
            // unchanged.
            if (r == null || reqMm2 <= 0) return;
            if (!(doc.GetElement(r.BarTypeId) is RebarBarType bt)) return;
            // Bar area comes from the model diameter in feet converted to mm.
            double dMm = bt.BarModelDiameter * Ft;
            double area = Math.PI * dMm * dMm / 4;
            // The small epsilon keeps an exact multiple from rounding up by floating error.
            // Example: 300 mm² with Ø12 (113.1 mm²) gives 2.65, so 3 bars.
            int need = (int)Math.Ceiling(reqMm2 / area - 1e-9);
            // The count is only ever increased. A larger existing count is kept, and nothing is
            // added to the change list.
            if (need > r.Count)
            {
                changes.Add($"{side} {r.Count} → {need}Ø{dMm.ToString("0", CultureInfo.InvariantCulture)} ({reqMm2:0} мм²)");
                r.Count = need;
            }
        }

        /// <summary>
        /// Copies every field that Raise may read or change, so the caller's objects keep their
        /// counts.
        /// </summary>
        private static RebarParameterSettings Clone(RebarParameterSettings r) => r == null ? null
            : new RebarParameterSettings {
                BarTypeId = r.BarTypeId, Count = r.Count, Spacing = r.Spacing,
                LapLength = r.LapLength, OpeningDistance = r.OpeningDistance, Length = r.Length };

        /// <summary>
        /// The rebar groups are cloned, while stirrups and MinDistance are assigned as they are.
        /// </summary>
        private static DoorSettings CloneDoor(DoorSettings s) => new DoorSettings {
            Vertical = Clone(s.Vertical), TopHorizontal = Clone(s.TopHorizontal),
            Diagonal = Clone(s.Diagonal), VerticalStirrup = s.VerticalStirrup,
            HorizontalStirrup = s.HorizontalStirrup, MinDistance = s.MinDistance };

        private static WindowSettings CloneWindow(WindowSettings s) => new WindowSettings {
            Vertical = Clone(s.Vertical), TopHorizontal = Clone(s.TopHorizontal),
            BottomHorizontal = Clone(s.BottomHorizontal), Diagonal = Clone(s.Diagonal),
            VerticalStirrup = s.VerticalStirrup, HorizontalStirrup = s.HorizontalStirrup,
            MinDistance = s.MinDistance };
    }
}
