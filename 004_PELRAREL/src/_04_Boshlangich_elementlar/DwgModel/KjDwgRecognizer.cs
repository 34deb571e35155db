using PelraRel.Core.Localization;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

/// <summary>
/// КЖ альбоми (битта DWG/DXF) → <see cref="KjBuilding"/>: «Схема расположения колонн / ригелей / плит перекрытия /
/// фундамент… на отм. …» сарлавҳали режалар (<see cref="DwgFrameCommand.Floors"/>), ҳар бирининг соҳасида ўқлар,
/// колонналар, деворлар ва плита контури (<see cref="DwgRecognizer"/>) ва варақ рамалари. Ҳар бир режа ўз ўқлари
/// бошига (энг чапки ва энг пастки ўқ кесишмаси) келтирилади, шунинг учун режалар бир-бирининг устига тушади.
/// </summary>
internal static class KjDwgRecognizer
{
    public static KjBuilding Recognize(DxfDocument d)
    {
        var b = new KjBuilding { Sheets = DwgSheetFrames.Find(d) };
        var layers = DwgModelCommand.Layers(d);
        var roles = DwgModelCommand.Roles(DwgModelSettings.Load(), layers.Keys);

        // Сарлавҳа бўйича режа: (сарлавҳа, сатҳлар, таниш натижаси, ўқлар бошига силжиш).
        List<(string Title, List<double> ElevMm, DwgRecognizeResult Rec, P2 Shift)> Plans(string filter)
        {
            var list = new List<(string, List<double>, DwgRecognizeResult, P2)>();
            foreach (var g in DwgFrameCommand.Floors(d, filter, out _, out _).GroupBy(f => f.View))
            {
                var opt = new DwgRecognizeOptions();
                if (!DwgModelCommand.PickRegion(d, layers, roles, 1, g.Key, opt, out _)) continue;
                var rec = DwgRecognizer.Recognize(layers, roles, opt);
                list.Add((g.Key, g.Select(f => f.ElevationMm).ToList(), rec, Origin(rec, opt)));
            }
            return list;
        }

        foreach (var (title, elev, rec, s) in Plans("колонн"))
        {
            b.Frames.Add(new KjFrame
            {
                Title = title, BaseMm = elev,
                Columns = rec.Columns.Select(c => new KjColumn { C = c.Center - s, B = c.WidthMm, H = c.DepthMm }).ToList(),
                Walls = rec.Walls.Select(w => new KjWall { A = w.A - s, B = w.B - s, T = w.ThicknessMm }).ToList(),
            });
            if (b.Grids.Count == 0)
                b.Grids = rec.Grids.Select(g => new RecognizedGrid { A = g.A - s, B = g.B - s, Name = g.Name, Family = g.Family }).ToList();
        }
        foreach (var (title, elev, rec, s) in Plans("ригел"))
            b.BeamPlans.Add(new KjBeamPlan
            {
                Title = title, ElevMm = elev,
                Beams = rec.Walls.Select(w => new KjBeam { A = w.A - s, B = w.B - s, W = w.ThicknessMm }).ToList(),
            });
        foreach (var (title, elev, rec, s) in Plans("плит перекрыт"))
        {
            if (rec.SlabOutline == null) { b.Notes.Add(title + ": " + Lang.Pick("плита контури топилмади", "контур плиты не найден")); continue; }
            b.Slabs.Add(new KjSlab
            {
                Title = title, ElevMm = elev,
                Outline = rec.SlabOutline.Select(p => p - s).ToList(),
                Holes = rec.SlabHoles.Select(h => h.Select(p => p - s).ToList()).ToList(),
            });
        }
        var found = Plans("фундамент").FirstOrDefault(x => x.Rec.SlabOutline != null);
        if (found.Rec != null)
        {
            b.Foundation = found.Rec.SlabOutline.Select(p => p - found.Shift).ToList();
            b.FoundationTopMm = found.ElevMm.Max();
            double th = DwgProjectCommand.Thickness(d, found.Title, Math.Abs(DwgRecognizer.Area(b.Foundation)) / 1e6, out _);
            // Қалинлик чизмада топилмаса, 1000 мм (DwgProjectCommand каби).
            b.FoundationMm = th > 0 ? th : 1000;
        }
        var th2 = DwgProjectCommand.Thickness(d, null, 0, out _);
        if (th2 >= 100 && th2 <= 400) b.SlabMm = th2;

        b.LevelsMm = b.Frames.SelectMany(f => f.BaseMm).Concat(b.BeamPlans.SelectMany(p => p.ElevMm))
            .Concat(b.Slabs.SelectMany(p => p.ElevMm))
            .Concat(double.IsNaN(b.FoundationTopMm) ? new double[0] : new[] { b.FoundationTopMm })
            .Select(x => Math.Round(x)).Distinct().OrderBy(x => x).ToList();
        return b;
    }

    /// <summary>Режа боши: энг чапки тик ва энг пастки ётиқ ўқ кесишмаси (ўқ бўлмаса — режа соҳасининг бурчаги).</summary>
    internal static P2 Origin(DwgRecognizeResult rec, DwgRecognizeOptions opt)
    {
        var vert = rec.Grids.Where(g => Math.Abs(g.B.X - g.A.X) < Math.Abs(g.B.Y - g.A.Y)).ToList();
        var horz = rec.Grids.Where(g => Math.Abs(g.B.X - g.A.X) >= Math.Abs(g.B.Y - g.A.Y)).ToList();
        P2 corner = opt.RegionMin ?? new P2(0, 0);
        return new P2(vert.Count > 0 ? vert.Min(g => (g.A.X + g.B.X) / 2) : corner.X,
                      horz.Count > 0 ? horz.Min(g => (g.A.Y + g.B.Y) / 2) : corner.Y);
    }
}
