using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit.Zonalar
{
    /// <summary>Зоналаш учун умумий ҳисоблар (мм, мм²).</summary>
    public static class ZoneMath
    {
        /// <summary>Bar cross-section area, mm², for a diameter in mm.</summary>
        public static double Area(double dia) => Math.PI * dia * dia / 4.0;

        /// <summary>Bar mass per metre, kg/m (steel 7850 kg/m³): 0.00617·d².</summary>
        public static double KgPerM(double dia) => Area(dia) * 1e-6 * 7850.0;

        public static string F(double v, string format) => v.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>Плита ранг картасининг бир катаги (мм, ранг 0–255).</summary>
    public sealed class PreviewCell
    {
        public double X0, Y0, X1, Y1;
        public int R, G, B;
    }

    /// <summary>Зоналаш натижаси: катаклар тўри (ҳар қатлам учун талаб) ва қўшимча арматура зоналари.</summary>
    public sealed class ZoneResult
    {
        public double CellMm;
        public double GridX0, GridY0;
        public int Nx, Ny;
        /// <summary>Per layer (SlabLayers.All order): the largest demand of the points in each cell, NaN where none.</summary>
        public double[][,] Cells = new double[4][,];
        public List<SlabZone> Zones = new List<SlabZone>();
        public List<string> Warnings = new List<string>();

        public IEnumerable<SlabZone> Of(SlabLayer layer) => Zones.Where(z => z.Layer == layer);
    }

    /// <summary>Арматура сарфи баҳоси.</summary>
    public sealed class ZoneEstimate
    {
        public double BackgroundKg;
        public double ZonesKg;
        public double KgPerM3;
    }

    /// <summary>
    /// ЛИРА талабидан плита зоналари: талаб фон арматурасидан ошган катаклар қатлам бўйича
    /// боғланган гуруҳларга бирлашади; ҳар гуруҳ — фон стерженлари орасига қўйиладиган
    /// қўшимча стерженлар зонаси (Ø, узунлик, сони).
    /// </summary>
    public static class LiraZoneEngine
    {
        /// <summary>Cell size from the point density (the mean area per point), rounded to 50 mm, at least 100 mm.</summary>
        public static double AutoCell(IList<ZonePoint> pts)
        {
            if (pts == null || pts.Count < 2) return 500;
            double w = pts.Max(p => p.X) - pts.Min(p => p.X), h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
            double area = Math.Max(w, 1) * Math.Max(h, 1);
            double cell = Math.Sqrt(area / pts.Count);
            return Math.Max(100, Math.Round(cell / 50.0) * 50.0);
        }

        public static ZoneResult Compute(IList<ZonePoint> pts, LayerBackground[] bg, ZoneParams p, Func<double, double> anchorageMm)
        {
            var r = new ZoneResult();
            if (pts == null || pts.Count == 0) { r.Warnings.Add("ЛИРА нуқталари йўқ."); return r; }
            r.CellMm = p.CellMm > 0 ? p.CellMm : AutoCell(pts);
            r.GridX0 = pts.Min(q => q.X);
            r.GridY0 = pts.Min(q => q.Y);
            r.Nx = Math.Max(1, (int)Math.Floor((pts.Max(q => q.X) - r.GridX0) / r.CellMm) + 1);
            r.Ny = Math.Max(1, (int)Math.Floor((pts.Max(q => q.Y) - r.GridY0) / r.CellMm) + 1);

            for (int l = 0; l < 4; l++)
            {
                var g = new double[r.Nx, r.Ny];
                for (int i = 0; i < r.Nx; i++) for (int j = 0; j < r.Ny; j++) g[i, j] = double.NaN;
                foreach (var q in pts)
                {
                    int i = Math.Min(r.Nx - 1, (int)Math.Floor((q.X - r.GridX0) / r.CellMm));
                    int j = Math.Min(r.Ny - 1, (int)Math.Floor((q.Y - r.GridY0) / r.CellMm));
                    if (double.IsNaN(g[i, j]) || q.Demand[l] > g[i, j]) g[i, j] = q.Demand[l];
                }
                r.Cells[l] = g;
                if (p.Enabled != null && l < p.Enabled.Length && !p.Enabled[l]) continue;
                Layer(r, SlabLayers.All[l], g, bg[l], p, anchorageMm);
            }
            return r;
        }

        private static void Layer(ZoneResult r, SlabLayer layer, double[,] g, LayerBackground bg, ZoneParams p, Func<double, double> anchorageMm)
        {
            bool alongX = SlabLayers.AlongX(layer);
            double have = bg.AreaPerM;
            var seen = new bool[r.Nx, r.Ny];
            var zones = new List<SlabZone>();
            for (int i0 = 0; i0 < r.Nx; i0++)
                for (int j0 = 0; j0 < r.Ny; j0++)
                {
                    if (seen[i0, j0] || !(g[i0, j0] > have + 1e-9)) continue;
                    // One zone per 4-connected group of cells whose demand exceeds the background.
                    int minI = i0, maxI = i0, minJ = j0, maxJ = j0;
                    double excess = 0;
                    var stack = new Stack<(int, int)>();
                    stack.Push((i0, j0)); seen[i0, j0] = true;
                    while (stack.Count > 0)
                    {
                        var (i, j) = stack.Pop();
                        excess = Math.Max(excess, g[i, j] - have);
                        minI = Math.Min(minI, i); maxI = Math.Max(maxI, i); minJ = Math.Min(minJ, j); maxJ = Math.Max(maxJ, j);
                        foreach (var (a, b) in new[] { (i + 1, j), (i - 1, j), (i, j + 1), (i, j - 1) })
                            if (a >= 0 && b >= 0 && a < r.Nx && b < r.Ny && !seen[a, b] && g[a, b] > have + 1e-9)
                            { seen[a, b] = true; stack.Push((a, b)); }
                    }
                    var z = new SlabZone
                    {
                        Layer = layer, ExcessMax = excess,
                        X0 = r.GridX0 + minI * r.CellMm, X1 = r.GridX0 + (maxI + 1) * r.CellMm,
                        Y0 = r.GridY0 + minJ * r.CellMm, Y1 = r.GridY0 + (maxJ + 1) * r.CellMm
                    };
                    Grow(z, p.MinZoneMm);
                    zones.Add(z);
                }

            var dias = p.Diameters.Where(d => d > 0).OrderBy(d => d).ToList();
            if (dias.Count == 0) dias.Add(bg.Dia);
            foreach (var z in zones)
            {
                // The smallest diameter that covers the excess with one bar between background bars,
                // then with two; the largest with two when none covers it.
                double step = Math.Max(1, bg.Step);
                double? one = dias.Cast<double?>().FirstOrDefault(d => ZoneMath.Area(d.Value) * 1000.0 / step >= z.ExcessMax);
                double? two = dias.Cast<double?>().FirstOrDefault(d => 2 * ZoneMath.Area(d.Value) * 1000.0 / step >= z.ExcessMax);
                if (one.HasValue) { z.Dia = one.Value; z.BarsPerGap = 1; }
                else if (two.HasValue) { z.Dia = two.Value; z.BarsPerGap = 2; }
                else { z.Dia = dias[dias.Count - 1]; z.BarsPerGap = 2; z.Insufficient = true; }
            }
            Unify(zones, p.Unification);

            int index = 1;
            foreach (var z in zones.OrderBy(z => alongX ? z.Y0 : z.X0).ThenBy(z => alongX ? z.X0 : z.Y0))
            {
                z.Index = index++;
                double need = z.LengthAlong + 2 * (anchorageMm?.Invoke(z.Dia) ?? 0);
                double stock = p.Lengths.Where(x => x >= need - 1e-6).DefaultIfEmpty(double.NaN).Min();
                z.LongBar = double.IsNaN(stock);
                z.BarLength = z.LongBar ? Math.Ceiling(need / 10.0) * 10.0 : stock;
                double spacing = Math.Max(1, bg.Step) / z.BarsPerGap;
                z.BarCount = Math.Max(1, (int)Math.Floor(z.Width / spacing + 1e-9));
                if (z.Insufficient) r.Warnings.Add(z.Code + ": Ø" + ZoneMath.F(z.Dia, "0") + " ×2 ҳам етмайди (+" + ZoneMath.F(z.ExcessMax, "0") + " мм²/м).");
                if (z.LongBar) r.Warnings.Add(z.Code + ": стержень " + ZoneMath.F(z.BarLength, "0") + " мм савдо узунлигидан узун.");
                r.Zones.Add(z);
            }
        }

        /// <summary>A zone shorter or narrower than the minimum is widened about its centre.</summary>
        private static void Grow(SlabZone z, double min)
        {
            if (z.X1 - z.X0 < min) { double c = (z.X0 + z.X1) / 2; z.X0 = c - min / 2; z.X1 = c + min / 2; }
            if (z.Y1 - z.Y0 < min) { double c = (z.Y0 + z.Y1) / 2; z.Y0 = c - min / 2; z.Y1 = c + min / 2; }
        }

        /// <summary>
        /// Unification 0…1: a zone's bars are raised to the next larger size used in the layer when
        /// its capacity is at least (1 − unification) of that size's; 1 gives one size per layer.
        /// </summary>
        private static void Unify(List<SlabZone> zones, double unification)
        {
            if (unification <= 0) return;
            var used = zones.Select(z => z.Dia).Distinct().OrderByDescending(d => d).ToList();
            foreach (var z in zones)
                foreach (double d in used)
                    if (d > z.Dia && ZoneMath.Area(z.Dia) / ZoneMath.Area(d) >= 1 - unification - 1e-9) { z.Dia = d; break; }
        }

        /// <summary>
        /// Steel mass: the background of the enabled layers over the slab area, and the zones' bars.
        /// KgPerM3 is zero when no concrete volume is given.
        /// </summary>
        public static ZoneEstimate Estimate(ZoneResult r, LayerBackground[] bg, bool[] enabled, double areaM2, double volumeM3)
        {
            var e = new ZoneEstimate();
            for (int l = 0; l < 4 && bg != null && l < bg.Length; l++)
                if (enabled == null || (l < enabled.Length && enabled[l]))
                    e.BackgroundKg += bg[l].AreaPerM * 1e-6 * 7850.0 * areaM2;
            foreach (var z in r.Zones)
                e.ZonesKg += z.BarCount * z.BarLength / 1000.0 * ZoneMath.KgPerM(z.Dia);
            e.KgPerM3 = volumeM3 > 0 ? (e.BackgroundKg + e.ZonesKg) / volumeM3 : 0;
            return e;
        }

        private const string Header = "Layer;Index;X0;Y0;X1;Y1;ExcessMax;Dia;BarLength;BarsPerGap;BarCount;Insufficient;LongBar";

        public static string Serialize(IEnumerable<SlabZone> zones)
        {
            var sb = new StringBuilder().AppendLine(Header);
            foreach (var z in zones)
                sb.AppendLine(string.Join(";", z.Layer, z.Index, ZoneMath.F(z.X0, "R"), ZoneMath.F(z.Y0, "R"), ZoneMath.F(z.X1, "R"), ZoneMath.F(z.Y1, "R"),
                    ZoneMath.F(z.ExcessMax, "R"), ZoneMath.F(z.Dia, "R"), ZoneMath.F(z.BarLength, "R"), z.BarsPerGap, z.BarCount,
                    z.Insufficient ? 1 : 0, z.LongBar ? 1 : 0));
            return sb.ToString();
        }

        /// <summary>Lines that do not parse (the header among them) are skipped.</summary>
        public static List<SlabZone> Deserialize(string text)
        {
            var list = new List<SlabZone>();
            foreach (var line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split(';');
                if (f.Length < 13 || !Enum.TryParse(f[0], out SlabLayer layer)) continue;
                double D(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                try
                {
                    list.Add(new SlabZone
                    {
                        Layer = layer, Index = int.Parse(f[1], CultureInfo.InvariantCulture),
                        X0 = D(2), Y0 = D(3), X1 = D(4), Y1 = D(5), ExcessMax = D(6), Dia = D(7), BarLength = D(8),
                        BarsPerGap = int.Parse(f[9], CultureInfo.InvariantCulture), BarCount = int.Parse(f[10], CultureInfo.InvariantCulture),
                        Insufficient = f[11] == "1", LongBar = f[12] == "1"
                    });
                }
                catch (FormatException) { }
            }
            return list;
        }
    }
}
