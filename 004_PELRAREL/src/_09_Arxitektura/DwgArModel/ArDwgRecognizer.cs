using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelraRel._04_Boshlangich_elementlar.DwgModel;

namespace PelraRel._09_Arxitektura.DwgArModel
{
    /// <summary>
    /// АР альбоми (DWG/DXF) → <see cref="ArBuilding"/>: «План … на отм. …» сарлавҳали қават режалари
    /// (<see cref="DwgFrameCommand.Floors"/>), ҳар бирининг соҳасида ўқлар, деворлар (қалинлиги бўйича ташқи/ички),
    /// колонналар ва ташқи контур (<see cref="DwgRecognizer"/>), ўқлар бошига (0,0) келтирилган.
    /// </summary>
    internal static class ArDwgRecognizer
    {
        public static ArBuilding Recognize(DxfDocument d)
        {
            var o = new ArOptions();
            var b = new ArBuilding { SillMm = o.WindowSill };
            var layers = DwgModelCommand.Layers(d);
            var roles = DwgModelCommand.Roles(DwgModelSettings.Load(), layers.Keys);
            var plans = new Dictionary<string, (DwgRecognizeResult Rec, DwgRecognizeOptions Opt)>();
            foreach (var f in DwgFrameCommand.Floors(d, "План", out _, out _))
            {
                if (!plans.TryGetValue(f.View, out var p))
                {
                    var opt = new DwgRecognizeOptions();
                    p = DwgModelCommand.PickRegion(d, layers, roles, 1, f.View, opt, out _)
                        ? (DwgRecognizer.Recognize(layers, roles, opt), opt) : (null, null);
                    plans[f.View] = p;
                }
                if (p.Rec == null) continue;
                P2 s = KjDwgRecognizer.Origin(p.Rec, p.Opt);
                var fl = new ArFloor
                {
                    Title = f.View, ElevMm = f.ElevationMm, Origin = s,
                    IsRoof = f.View.IndexOf("кровл", StringComparison.OrdinalIgnoreCase) >= 0,
                    MinX = p.Opt.RegionMin?.X ?? 0, MinY = p.Opt.RegionMin?.Y ?? 0,
                    MaxX = p.Opt.RegionMax?.X ?? 0, MaxY = p.Opt.RegionMax?.Y ?? 0,
                };
                fl.Grids = p.Rec.Grids.Select(g => new ArGrid
                    { Name = g.Name, A = g.A - s, B = g.B - s, Vertical = Math.Abs(g.B.X - g.A.X) < Math.Abs(g.B.Y - g.A.Y) }).ToList();
                fl.Walls = p.Rec.Walls.Select(w => new ArWall
                {
                    Kind = w.ThicknessMm >= o.ExteriorMinThick ? ArWallKind.Ext : ArWallKind.Int,
                    Layer = w.Layer, Thick = w.ThicknessMm, A = w.A - s, B = w.B - s,
                    Horizontal = Math.Abs(w.B.X - w.A.X) >= Math.Abs(w.B.Y - w.A.Y),
                }).ToList();
                fl.Columns = p.Rec.Columns.Select(c => new ArColumn { C = c.Center - s, Bx = c.WidthMm, By = c.DepthMm }).ToList();
                if (p.Rec.SlabOutline != null) fl.Outline = p.Rec.SlabOutline.Select(q => q - s).ToList();
                b.Floors.Add(fl);
            }
            if (b.Floors.Count == 0) b.Notes.Add("«План … на отм. …» сарлавҳали қават режалари топилмади");
            return b;
        }

        /// <summary>Топилганлар: ҳар қават (девор, эшик, дераза, колонна, хона), ўқлар ва изоҳлар.</summary>
        public static string Summary(ArBuilding b)
        {
            var sb = new StringBuilder();
            foreach (var f in b.Floors) sb.AppendLine((f.IsRoof ? "▲ " : "• ") + f);
            sb.AppendLine("Ўқлар: " + string.Join(", ", b.Grids.Select(g => g.Name ?? "?")));
            if (b.SlabMm > 0) sb.AppendLine("Перекрытие: " + b.SlabMm.ToString("0", CultureInfo.InvariantCulture) + " мм");
            foreach (var n in b.Notes) sb.AppendLine("! " + n);
            return sb.ToString();
        }
    }
}
