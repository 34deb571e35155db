
namespace PelraRel._11_Metall;

/// <summary>
/// Ферма тугунлари (мм, ферма текислигида: x — пролёт бўйлаб, z — юқорига): панжара стерженлари
/// учини белбоғдан қисқартириш ва тугун пластиналари — фасонка, таянч фланеци, прогон
/// пластинаси, прокладка; қувурли (серия 1.460.3-23.98) фермада белбоғ стыки фланецлари.
/// </summary>
internal static class FermaNodes
{
    /// <summary>Points closer than 1 mm are one node.</summary>
    private const double Tol = 1.0;

    private static double X(FermaMember m, int side) => side == 0 ? m.X0 : m.X1;
    private static double Z(FermaMember m, int side) => side == 0 ? m.Z0 : m.Z1;
    private static bool IsChord(FermaRole r) => r == FermaRole.TopChord || r == FermaRole.BottomChord;

    /// <summary>Distance from a point to the member's axis segment, mm.</summary>
    private static double Dist(FermaMember m, double x, double z)
    {
        double dx = m.X1 - m.X0, dz = m.Z1 - m.Z0, l2 = dx * dx + dz * dz;
        double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - m.X0) * dx + (z - m.Z0) * dz) / l2)) : 0;
        double px = m.X0 + dx * t - x, pz = m.Z0 + dz * t - z;
        return Math.Sqrt(px * px + pz * pz);
    }

    /// <summary>Sine of the angle between two member axes.</summary>
    private static double Sin(FermaMember a, FermaMember b)
    {
        double ax = a.X1 - a.X0, az = a.Z1 - a.Z0, bx = b.X1 - b.X0, bz = b.Z1 - b.Z0;
        return Math.Abs(ax * bz - az * bx) / (a.Length * b.Length);
    }

    /// <summary>Chords whose axis passes through the point.</summary>
    private static IEnumerable<FermaMember> ChordsAt(IList<FermaMember> members, double x, double z) =>
        members.Where(c => IsChord(c.Role) && Dist(c, x, z) < Tol);

    /// <summary>
    /// Web member ends are cut back so that they stop Gap mm clear of the chord profile: along the
    /// member that is (H/2 + Gap) / sin α, e.g. a post on a 100 mm chord with Gap 40 loses 90 mm.
    /// Chords keep their length. No end loses more than a third of its member.
    /// </summary>
    public static double[][] Trims(IList<FermaMember> members, FermaNodeInput n)
    {
        var t = new double[members.Count][];
        for (int i = 0; i < members.Count; i++)
        {
            t[i] = new double[2];
            FermaMember m = members[i];
            if (IsChord(m.Role)) continue;
            for (int side = 0; side < 2; side++)
            {
                foreach (FermaMember c in ChordsAt(members, X(m, side), Z(m, side)))
                {
                    double sin = Sin(m, c);
                    if (sin < 0.1) continue;
                    t[i][side] = Math.Max(t[i][side], (n.H(c.Role) / 2 + n.Gap) / sin);
                }
                t[i][side] = Math.Min(t[i][side], m.Length / 3);
            }
        }
        return t;
    }

    /// <summary>Жуфт бурчакли ферма: фасонкалар, таянч фланецлари, прогон пластиналари ва прокладкалар.</summary>
    public static List<FermaPlate> Build(FermaInput input, IList<FermaMember> members, FermaNodeInput n)
    {
        var plates = new List<FermaPlate>();
        double[][] trims = Trims(members, n);

        // Фасонка: every node where web members end gets one plate in the truss plane, wide enough
        // for the trimmed web ends with their weld overlap and as deep as the chord there.
        int k = 0;
        foreach (var node in Distinct(members.Where(m => !IsChord(m.Role))
                     .SelectMany(m => new[] { Tuple.Create(m.X0, m.Z0), Tuple.Create(m.X1, m.Z1) })))
        {
            double x0 = node.Item1, x1 = node.Item1, z0 = node.Item2, z1 = node.Item2;
            for (int i = 0; i < members.Count; i++)
            {
                FermaMember m = members[i];
                if (IsChord(m.Role)) continue;
                for (int side = 0; side < 2; side++)
                {
                    if (Math.Abs(X(m, side) - node.Item1) >= Tol || Math.Abs(Z(m, side) - node.Item2) >= Tol) continue;
                    // Unit vector from the node into the member and its normal in the truss plane.
                    double ux = (X(m, 1 - side) - X(m, side)) / m.Length, uz = (Z(m, 1 - side) - Z(m, side)) / m.Length;
                    double from = trims[i][side], to = from + Math.Max(100, 2 * n.B(m.Role));
                    double half = n.B(m.Role) / 2 + 20;
                    foreach (double d in new[] { from, to })
                        foreach (double e in new[] { -half, half })
                        {
                            double px = node.Item1 + ux * d - uz * e, pz = node.Item2 + uz * d + ux * e;
                            x0 = Math.Min(x0, px); x1 = Math.Max(x1, px); z0 = Math.Min(z0, pz); z1 = Math.Max(z1, pz);
                        }
                }
            }
            foreach (FermaMember c in ChordsAt(members, node.Item1, node.Item2))
            {
                z0 = Math.Min(z0, node.Item2 - n.H(c.Role) / 2);
                z1 = Math.Max(z1, node.Item2 + n.H(c.Role) / 2);
            }
            // Clamped to the span, then rounded up to whole 10 mm.
            x0 = Math.Max(x0, 0); x1 = Math.Min(x1, input.SpanMm);
            double len = Math.Ceiling((x1 - x0) / 10) * 10, wid = Math.Ceiling((z1 - z0) / 10) * 10;
            plates.Add(new FermaPlate
            {
                Kind = FermaPlateKind.Gusset, X0 = x0, Z0 = (z0 + z1) / 2, N = -n.GussetT / 2,
                Length = len, Width = wid, Thickness = n.GussetT, AreaMm2 = len * wid, Node = "У" + (++k),
            });
        }

        if (n.SupportFlanges) plates.AddRange(SupportFlanges(input, n, plates).ToList());
        plates.AddRange(Pads(members, n));

        // Прокладка: paired angles are tied by spacers at no more than 40·i, with i ≈ 0.3·b the
        // radius of gyration of one angle; e.g. b = 63 gives a 756 mm step.
        if (n.Spacers)
        {
            for (int i = 0; i < members.Count; i++)
            {
                FermaMember m = members[i];
                double a = trims[i][0], b = m.Length - trims[i][1], free = b - a;
                int count = (int)Math.Ceiling(free / (40 * 0.3 * n.B(m.Role))) - 1;
                double ux = (m.X1 - m.X0) / m.Length, uz = (m.Z1 - m.Z0) / m.Length;
                for (int j = 1; j <= count; j++)
                {
                    double d = a + free * j / (count + 1) - 30;
                    double w = n.B(m.Role) + 20;
                    plates.Add(new FermaPlate
                    {
                        Kind = FermaPlateKind.Spacer, X0 = m.X0 + ux * d, Z0 = m.Z0 + uz * d, N = -n.GussetT / 2,
                        DirX = ux, DirZ = uz, Length = 60, Width = w, Thickness = n.GussetT, AreaMm2 = 60 * w,
                        Node = FermaMember.Code(m.Role),
                    });
                }
            }
        }
        return plates;
    }

    /// <summary>
    /// Қувурли ферма: панжара қувурлари белбоғ юзасига тақалади ((h/2) / sin α); белбоғлар стыкда
    /// фланец қалинлигига, юқори белбоғ таянчда таянч фланеци қалинлигига қисқаради (пластиналар
    /// қўйилганда).
    /// </summary>
    public static List<FermaMember> HollowMembers(FermaInput input, IList<FermaMember> members, double[] tubeDims,
        FermaNodeInput n, bool plates)
    {
        var res = new List<FermaMember>();
        for (int i = 0; i < members.Count; i++)
        {
            FermaMember m = members[i];
            var t = new double[2];
            for (int side = 0; side < 2; side++)
            {
                double x = X(m, side), z = Z(m, side);
                if (!IsChord(m.Role))
                {
                    for (int c = 0; c < members.Count; c++)
                    {
                        if (!IsChord(members[c].Role) || Dist(members[c], x, z) >= Tol) continue;
                        double sin = Sin(m, members[c]);
                        if (sin >= 0.1) t[side] = Math.Max(t[side], tubeDims[c] / 2 / sin);
                    }
                }
                else if (plates && IsSplice(members, m, side))
                    t[side] = m.Role == FermaRole.TopChord ? n.TopFlangeT : n.BottomFlangeT;
                else if (plates && n.SupportFlanges && m.Role == FermaRole.TopChord && (x < Tol || x > input.SpanMm - Tol))
                    t[side] = n.FlangeT;
                t[side] = Math.Min(t[side], m.Length / 3);
            }
            double ux = (m.X1 - m.X0) / m.Length, uz = (m.Z1 - m.Z0) / m.Length;
            res.Add(new FermaMember
            {
                Role = m.Role,
                X0 = m.X0 + ux * t[0], Z0 = m.Z0 + uz * t[0],
                X1 = m.X1 - ux * t[1], Z1 = m.Z1 - uz * t[1],
            });
        }
        return res;
    }

    /// <summary>Қувурли ферма пластиналари: белбоғ стыкларида жуфт фланец, таянч фланецлари, прогон пластиналари.</summary>
    public static List<FermaPlate> BuildHollow(FermaInput input, IList<FermaMember> members, IList<FermaMember> memberW, FermaNodeInput n)
    {
        var plates = new List<FermaPlate>();
        for (int i = 0; i < members.Count; i++)
        {
            FermaMember m = members[i];
            // Each splice is met from its left member's right end, so a splice gives one pair.
            if (!IsChord(m.Role) || !IsSplice(members, m, 1)) continue;
            double t = m.Role == FermaRole.TopChord ? n.TopFlangeT : n.BottomFlangeT;
            double len = n.W(m.Role) + 2 * n.Gap, wid = n.H(m.Role) + 2 * n.Gap;
            // The pair sits between the trimmed chord end and the splice point, one plate each side.
            foreach (double x in new[] { memberW[i].X1, m.X1 })
                plates.Add(new FermaPlate
                {
                    Kind = FermaPlateKind.Flange, Name = "Фланец", X0 = x, Z0 = m.Z1, Length = len, Width = wid, Thickness = t,
                    AreaMm2 = len * wid, Node = "Стык " + FermaMember.Code(m.Role),
                });
        }
        if (n.SupportFlanges) plates.AddRange(SupportFlanges(input, n, plates).ToList());
        plates.AddRange(Pads(members, n));
        return plates;
    }

    /// <summary>A chord end that another chord of the same role starts or ends at.</summary>
    private static bool IsSplice(IList<FermaMember> members, FermaMember m, int side) =>
        members.Any(o => !ReferenceEquals(o, m) && o.Role == m.Role
                         && Enumerable.Range(0, 2).Any(s => Math.Abs(X(o, s) - X(m, side)) < Tol && Math.Abs(Z(o, s) - Z(m, side)) < Tol));

    /// <summary>
    /// Таянч фланеци: at each support a plate across the truss. A truss resting on its bottom chord
    /// gets it from FlangeBelow under the chord axis up to the top of the support gusset; one
    /// hanging from its top chord gets it over the chord's depth and FlangeBelow below it.
    /// </summary>
    private static IEnumerable<FermaPlate> SupportFlanges(FermaInput input, FermaNodeInput n, IList<FermaPlate> gussets)
    {
        foreach (double x in new[] { 0.0, input.SpanMm })
        {
            double z0, z1;
            if (input.SupportAtBottom)
            {
                FermaPlate g = gussets.FirstOrDefault(q => q.Kind == FermaPlateKind.Gusset && x >= q.X0 - Tol && x <= q.X0 + q.Length + Tol
                                                           && Math.Abs(q.Z0) <= q.Width / 2);
                z0 = -n.FlangeBelow;
                z1 = g != null ? g.Z0 + g.Width / 2 : n.H(FermaRole.BottomChord) / 2 + n.Gap;
            }
            else
            {
                double h = Math.Max(0, FermaGeometry.HeightAt(input, x));
                z0 = h - n.H(FermaRole.TopChord) / 2 - n.FlangeBelow;
                z1 = h + n.H(FermaRole.TopChord) / 2;
            }
            double wid = Math.Ceiling((z1 - z0) / 10) * 10;
            yield return new FermaPlate
            {
                Kind = FermaPlateKind.Flange, X0 = x, Z0 = (z0 + z1) / 2, Length = n.FlangeWidth, Width = wid,
                Thickness = n.FlangeT, AreaMm2 = n.FlangeWidth * wid, Node = x < Tol ? "Опора 1" : "Опора 2",
            };
        }
    }

    /// <summary>
    /// Прогон пластинаси: on the top chord at every top-chord node, PadLength along the chord and
    /// PadWidth across it, lying on the chord's top face.
    /// </summary>
    private static IEnumerable<FermaPlate> Pads(IList<FermaMember> members, FermaNodeInput n)
    {
        var top = members.Where(m => m.Role == FermaRole.TopChord).ToList();
        var nodes = Distinct(members.SelectMany(m => new[] { Tuple.Create(m.X0, m.Z0), Tuple.Create(m.X1, m.Z1) })
            .Where(p => top.Any(c => Dist(c, p.Item1, p.Item2) < Tol)));
        foreach (var p in nodes)
        {
            FermaMember c = top.First(q => Dist(q, p.Item1, p.Item2) < Tol);
            double ux = (c.X1 - c.X0) / c.Length, uz = (c.Z1 - c.Z0) / c.Length;
            if (ux < 0) { ux = -ux; uz = -uz; }
            // The chord top is H/2 above its axis, along the chord normal (-uz, ux).
            double h = n.H(FermaRole.TopChord) / 2;
            yield return new FermaPlate
            {
                Kind = FermaPlateKind.Pad, X0 = p.Item1 - ux * n.PadLength / 2 - uz * h, Z0 = p.Item2 - uz * n.PadLength / 2 + ux * h,
                DirX = ux, DirZ = uz, Length = n.PadLength, Width = n.PadWidth, Thickness = n.PadT,
                AreaMm2 = n.PadLength * n.PadWidth, Node = "ВП",
            };
        }
    }

    private static List<Tuple<double, double>> Distinct(IEnumerable<Tuple<double, double>> points)
    {
        var res = new List<Tuple<double, double>>();
        foreach (var p in points)
            if (!res.Any(q => Math.Abs(q.Item1 - p.Item1) < Tol && Math.Abs(q.Item2 - p.Item2) < Tol)) res.Add(p);
        return res.OrderBy(q => q.Item1).ThenBy(q => q.Item2).ToList();
    }
}
