/*
 * Places steel trusses in a Revit document. It builds member geometry from the settings, resolves
 * each member's profile to a family type, and can trim members and generate node plates; it then
 * creates framing and plate instances at each placement and fills their schedule parameters. Run
 * works out symbols, geometry, positions and plate numbering once, then repeats creation for each
 * placement, so every truss in one call shares the same layout. Counts, masses, notes and
 * per-element errors gather in the single FermaResult exposed by Result, so calling Run again adds
 * onto the same totals.
 */
using System.Globalization;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System.Text.RegularExpressions;

namespace PelraRel._11_Metall;

internal sealed class FermaService
{

    /// <summary>
    /// Where one truss goes: origin and direction in model feet, the host level, and optionally the
    /// stored id of an existing truss whose elements are deleted first. The null! initialisers only
    /// silence nullability, so the fields must be assigned before Run.
    /// </summary>
    internal sealed class Placement
    {
        public XYZ Origin = null!;
        public XYZ Direction = null!;
        public Level Level = null!;
        public string? ReplaceFermaId;
    }

    /// <summary>
    /// Truss geometry is in millimetres and Revit internal lengths are in feet, so lengths are
    /// divided by this going in and multiplied coming out.
    /// </summary>
    private const double MmPerFt = 304.8;

    private readonly Document _doc;
    private readonly FermaResult _r = new();
    /// <summary>
    /// Schedule texts per family type id, filled by Texts so that each type is parsed only once per
    /// service.
    /// </summary>
    private readonly Dictionary<long, ProfileTexts> _texts = new();

    internal sealed class ProfileTexts
    {
        public string Section = "", Size = "", Name = "";
    }
    public FermaService(Document doc) => _doc = doc;

    public FermaResult Result => _r;

    /// <summary>
    /// Needs an open Revit transaction, since it activates types and deletes and creates elements.
    /// Failures on single members or plates go to Result.Errors and the loop continues; a profile
    /// name that resolves to no type throws before anything is placed.
    /// </summary>
    public void Run(FermaSettings s, IList<Placement> places)
    {
        var plates = s.NodePlates ? new FermaPlates(_doc, _r.Notes) : null;
        // When plates are requested but no plate family type is loaded, a note is added and plates
        // are switched off for the whole run instead of failing.
        if (plates is { Symbol: null })
        {
            _r.Notes.Add("Лойиҳада ADSK лист оиласи («…Лист_Прокат_ГОСТ 19903-2015») йўқ — тугун пластиналари қўйилмади. КМ шаблонидан юкланг.");
            plates = null;
        }
        // Shared parameters are ensured before any instance is made; the plate category is passed
        // only when plates will be placed.
        FermaParams.Ensure(_doc, _r.Notes,
            plates != null ? new[] { plates.Symbol!.Category } : null);

        var input = s.ToInput();
        var members = FermaGeometry.Build(input);
        _r.SpanMm = input.SpanMm;

        // One profile name per member, index-aligned with members; names is reused below for
        // symbols, tube heights and positions.
        var names = members.Select(m => ProfileFor(s, m, members, input.SpanMm)).ToArray();
        var symByName = new Dictionary<string, FamilySymbol>();
        foreach (var nm in names.Distinct())
        {
            // Falls back to EnsureTube only for tube names with exactly this prefix, passing the
            // text after the last space as the size; any other unknown name stays null.
            var sym = FermaProfiles.Find(_doc, nm)
                      ?? (nm.StartsWith("ADSK_КаркасНесущий_Труба_ГОСТ 30245-2003 : ", StringComparison.Ordinal)
                          ? FermaProfiles.EnsureTube(_doc, nm[(nm.LastIndexOf(' ') + 1)..], _r.Notes) : null);
            if (sym == null)
            {
                // The error names the role of the first member that uses this profile.
                int ix = Array.IndexOf(names, nm);
                throw new InvalidOperationException(
                    $"«{nm}» профиль тури лойиҳада топилмади ({FermaMember.Code(members[ix].Role)}).");
            }
            // An inactive type cannot be placed, so it is activated and the document regenerated
            // before use.
            if (!sym.IsActive) { sym.Activate(); _doc.Regenerate(); }
            symByName[nm] = sym;
        }

        var byRole = new Dictionary<FermaRole, FamilySymbol>();
        // One type per role for node sizing. The first member of a role fills the slot, and a
        // later member replaces it only when it uses the role's default profile, so a
        // support-diagonal override does not drive diagonal nodes when any diagonal uses the
        // default.
        for (int i = 0; i < members.Count; i++)
            if (!byRole.ContainsKey(members[i].Role) || names[i] == s.ProfileOf(members[i].Role))
                byRole[members[i].Role] = symByName[names[i]];

        // Profile height h of each member, index-aligned with members.
        var tubeDims = names.Select(n => TubeDims(symByName[n])[0]).ToArray();

        FermaNodeInput? nodeIn = null;
        if (plates != null || s.Hollow)
        {
            // Gusset thickness comes from the settings when positive; otherwise it comes from the
            // top chord type's gap parameter, and it is 10 when there is no top chord.
            nodeIn = new FermaNodeInput
            {
                GussetT = s.GussetT > 0 ? s.GussetT : GapOf(byRole.ContainsKey(FermaRole.TopChord) ? byRole[FermaRole.TopChord] : null),
                Spacers = s.Spacers,
                SupportFlanges = s.SupportFlange,
            };
            // Per-role widths for the node builders; dims[0] is h and dims[1] is b from TubeDims.
            foreach (var kv in byRole)
            {
                nodeIn.ProfileB[kv.Key] = ProfileB(kv.Value);
                var dims = TubeDims(kv.Value);
                nodeIn.ProfileH[kv.Key] = dims[0];
                nodeIn.ProfileW[kv.Key] = dims[1];
            }
            if (s.Hollow)
            {
                // Bottom flange thickness comes from the named series when found. Otherwise it is
                // derived from the bottom chord wall thickness, using 4 when there is no bottom
                // chord.
                var cser = FermaSeries.Find(s.SeriesMark);
                double ap = byRole.ContainsKey(FermaRole.BottomChord)
                    ? TubeDims(byRole[FermaRole.BottomChord])[2] : 4.0;
                nodeIn.BottomFlangeT = cser != null ? cser.BottomFlangeT : FermaSeries.BottomFlangeT(ap);
            }
        }

        // members keeps the untrimmed axes for building nodes; memberW holds what is actually
        // placed.
        var memberW = members;
        if (s.Hollow) memberW = FermaNodes.HollowMembers(input, members, tubeDims, nodeIn!, plates != null);
        else if (nodeIn != null)
        {
            // Each member is shortened along its own axis by chordTrim[i][0] at the start and
            // chordTrim[i][1] at the end. Example: (0,0)→(3000,0) with trims 50 and 30 becomes
            // (50,0)→(2970,0).
            var chordTrim = FermaNodes.Trims(members, nodeIn);
            memberW = new List<FermaMember>();
            for (int i = 0; i < members.Count; i++)
            {
                var orig = members[i];
                double lrep = orig.Length;
                double ux = (orig.X1 - orig.X0) / lrep, uz = (orig.Z1 - orig.Z0) / lrep;
                memberW.Add(new FermaMember
                {
                    Role = orig.Role,
                    X0 = orig.X0 + ux * chordTrim[i][0], Z0 = orig.Z0 + uz * chordTrim[i][0],
                    X1 = orig.X1 - ux * chordTrim[i][1], Z1 = orig.Z1 - uz * chordTrim[i][1],
                });
            }
        }
        // Positions come from the placed members and their profile names and are the same for
        // every placement.
        int[] memberPos = FermaGeometry.Positions(memberW, names);
        _r.MemberPos = memberPos;

        // Keyed by type id. It holds the KgPerM value, which is multiplied by length in metres
        // below, so mass per length is read once per type across all placements.
        var kgPerFoot = new Dictionary<long, double>();
        List<FermaPlate> platesW = [];
        int[] plateOrder = [];
        if (plates != null)
        {
            platesW = s.Hollow
                ? FermaNodes.BuildHollow(input, members, memberW, nodeIn!)
                : FermaNodes.Build(input, members, nodeIn!);
            // Plate positions continue after the highest member position. Distinct keys are
            // ordered by kind, then heaviest first, and each plate gets start + key index + 1.
            // Example: highest member position 5 and keys [A, B] give A plates 6 and B plates 7;
            // plates with the same key share a number.
            int start = memberPos.Length > 0 ? memberPos.Max() : 0;
            var keys = platesW.Select(q => q.Key).Distinct()
                .OrderBy(k => platesW.First(q => q.Key == k).Kind)
                .ThenByDescending(k => platesW.First(q => q.Key == k).MassKg)
                .ToList();
            plateOrder = platesW.Select(q => start + keys.IndexOf(q.Key) + 1).ToArray();
        }

        foreach (var pl in places)
        {
            // Замена — янгисини қўйишдан олдин эскиси ўчирилади
            if (!string.IsNullOrEmpty(pl.ReplaceFermaId))
            {
                // Only still-valid elements of the old truss are deleted, and Replaced counts
                // trusses, not elements.
                var old = FermaStore.Members(_doc, pl.ReplaceFermaId)
                    .Where(e => e.IsValidObject).Select(e => e.Id).ToList();
                if (old.Count > 0)
                {
                    _doc.Delete(old);
                    _r.Replaced++;
                }
            }

            // A fresh mark shared by every member and plate of this truss through FermaStore.Save.
            var mark = Guid.NewGuid().ToString("N");
            // The direction is flattened so the truss plane stays vertical whatever tilt Direction
            // carries.
            var dir = new XYZ(pl.Direction.X, pl.Direction.Y, 0).Normalize();
            // Maps truss-local mm (x along dir, z upward) to model feet. Example: x = 3048, z = 0
            // gives Origin plus 10 ft along dir.
            Func<double, double, XYZ> pt = (x, z) =>
                pl.Origin + dir * (x / MmPerFt) + XYZ.BasisZ * (z / MmPerFt);

            var created = new List<FamilyInstance>();
            for (int i = 0; i < memberW.Count; i++)
            {
                var m = memberW[i];
                var sym = symByName[names[i]];
                // Saving, counting and mass totals happen only when every step succeeds; an
                // exception records the role code and position, and the loop moves to the next
                // member.
                try
                {
                    var fi = Create(sym, pl.Level, pt(m.X0, m.Z0), pt(m.X1, m.Z1), m.Role);
                    double feet = m.Length / MmPerFt;
                    // The first instance of each type triggers a regenerate before KgPerM reads
                    // it, and later instances reuse the cached value. A zero or negative value is
                    // noted once per type.
                    if (!kgPerFoot.TryGetValue(sym.Id.Value, out double kgft))
                    {
                        _doc.Regenerate();
                        kgft = FermaProfiles.KgPerM(sym, fi, feet);
                        kgPerFoot[sym.Id.Value] = kgft;
                        if (kgft <= 0)
                            _r.Notes.Add($"«{FermaProfiles.NameOf(sym)}»: 1 п.м. массаси аниқланмади — спецификацияда масса 0.");
                    }
                    // Length is in mm, so /1000 gives metres: 6000 mm at 12.5 gives 75 kg.
                    double kg = kgft * m.Length / 1000.0;

                    FermaParams.SetText(fi, "PELRAREL_FR_MARKA", s.Mark);
                    FermaParams.SetText(fi, "PELRAREL_FR_ELEMENT",
                        $"{FermaMember.Code(m.Role)} — {FermaMember.Title(m.Role)}");
                    // Schedule sort order is the role index + 1.
                    FermaParams.SetInt(fi, "PELRAREL_FR_TARTIB", (int)m.Role + 1);
                    FermaParams.SetText(fi, "PELRAREL_FR_POZ", memberPos[i].ToString(CultureInfo.InvariantCulture));
                    FermaParams.SetInt(fi, "PELRAREL_FR_POZ_N", memberPos[i]);
                    var mp = Texts(sym);
                    FermaParams.SetText(fi, "PELRAREL_FR_SECHENIE", mp.Section);
                    FermaParams.SetText(fi, "PELRAREL_FR_RAZMER", mp.Size);
                    FermaParams.SetText(fi, "PELRAREL_FR_PROFIL", mp.Name);
                    FermaParams.SetText(fi, "PELRAREL_FR_STAL", Steel(s));
                    // Mass in tonnes rounded to five decimals, e.g. 75 kg becomes 0.075.
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_T", Math.Round(kg / 1000.0, 5));
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_T2", Math.Round(kg / 1000.0, 5));
                    ColumnBaseAdsk.SetMaterial(_doc, fi, s.SteelGrade);
                    created.Add(fi);

                    FermaParams.SetNumber(fi, "PELRAREL_FR_UZUNLIK", feet);
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_1M", Math.Round(kgft, 3));
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_DONA", Math.Round(kg, 2));
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA", Math.Round(kg, 2));
                    FermaParams.SetText(fi, "ADSK_Позиция", memberPos[i].ToString(CultureInfo.InvariantCulture));
                    FermaParams.SetText(fi, "ADSK_Марка изделия", s.Mark);
                    FermaParams.SetText(fi, "ADSK_Марка конструкции", s.Mark);
                    // The model mark joins the truss mark and the role code, and is written only
                    // when the parameter is writable.
                    var mark1 = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (mark1 != null && !mark1.IsReadOnly)
                        mark1.Set($"{s.Mark} {FermaMember.Code(m.Role)}");

                    FermaStore.Save(fi, mark, m.Role, s, pl.Origin, dir, pl.Level.Id);
                    _r.Created.Add(fi.Id);
                    _r.Members++;
                    _r.MassKg += kg;
                }
                catch (Exception ex)
                {
                    _r.Errors.Add($"{FermaMember.Code(m.Role)} поз. {memberPos[i]}: {ex.Message}");
                }
            }

            // The group number is the first positive integer group value found on any resolved
            // member type, and it is written only on plates.
            int groupId = 0;
            foreach (var vv in symByName.Values)
            {
                var g = vv.LookupParameter("ADSK_Группа конструкций");
                if (g != null && g.StorageType == StorageType.Integer && g.AsInteger() > 0)
                { groupId = g.AsInteger(); break; }
            }
            for (int pi = 0; pi < platesW.Count; pi++)
            {
                var pp = platesW[pi];
                try
                {
                    // Place may return null; that plate is then skipped without an error.
                    var fi = plates!.Place(pp, pl.Origin, dir, pl.Level);
                    if (fi == null) continue;

                    // Thickness, smaller side and larger side, rounded to whole mm, e.g.
                    // "-10×150×200".
                    var dims = $"-{Mm(pp.Thickness)}×{Mm(Math.Min(pp.Width, pp.Length))}×{Mm(Math.Max(pp.Width, pp.Length))}";
                    var massKg = Math.Round(pp.MassKg, 2);
                    // For flanges, spacers and pads the length is the larger side and the section
                    // uses the smaller one; other kinds use Length and Width as given.
                    var ra = pp.Kind == FermaPlateKind.Flange || pp.Kind == FermaPlateKind.Spacer || pp.Kind == FermaPlateKind.Pad
                        ? Math.Max(pp.Width, pp.Length) : pp.Length;
                    var sech = $"—{Mm(pp.Thickness)}×{Mm(pp.Kind == FermaPlateKind.Flange || pp.Kind == FermaPlateKind.Spacer || pp.Kind == FermaPlateKind.Pad ? Math.Min(pp.Width, pp.Length) : pp.Width)}";
                    var razmer = $"—{Mm(pp.Thickness)}";
                    FermaParams.SetText(fi, "PELRAREL_FR_MARKA", s.Mark);
                    FermaParams.SetText(fi, "PELRAREL_FR_ELEMENT", $"{pp.Title} {dims}");
                    // Plate sort order is 10 plus the kind index.
                    FermaParams.SetInt(fi, "PELRAREL_FR_TARTIB", 10 + (int)pp.Kind);
                    FermaParams.SetText(fi, "PELRAREL_FR_POZ", plateOrder[pi].ToString(CultureInfo.InvariantCulture));
                    FermaParams.SetInt(fi, "PELRAREL_FR_POZ_N", plateOrder[pi]);
                    FermaParams.SetText(fi, "PELRAREL_FR_SECHENIE", sech);
                    FermaParams.SetNumber(fi, "PELRAREL_FR_UZUNLIK", ra / MmPerFt);
                    FermaParams.SetText(fi, "PELRAREL_FR_RAZMER", razmer);
                    FermaParams.SetText(fi, "PELRAREL_FR_PROFIL", PlateName(plates!.Symbol!));
                    FermaParams.SetText(fi, "PELRAREL_FR_STAL", Steel(s));
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_T", Math.Round(massKg / 1000.0, 5));
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_T2", Math.Round(massKg / 1000.0, 5));
                    ColumnBaseAdsk.SetMaterial(_doc, fi, s.SteelGrade);
                    if (groupId > 0) FermaParams.SetInt(fi, "ADSK_Группа конструкций", groupId);
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA_DONA", massKg);
                    FermaParams.SetNumber(fi, "PELRAREL_FR_MASSA", massKg);
                    FermaParams.SetText(fi, "ADSK_Позиция", plateOrder[pi].ToString(CultureInfo.InvariantCulture));
                    FermaParams.SetText(fi, "ADSK_Марка изделия", s.Mark);
                    FermaParams.SetText(fi, "ADSK_Марка конструкции", s.Mark);
                    var mark2 = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (mark2 != null && !mark2.IsReadOnly)
                        mark2.Set($"{s.Mark} {pp.Title} {dims}{(string.IsNullOrEmpty(pp.Node) ? "" : $" ({pp.Node})")}");

                    // Plates are stored with "PL" in place of a role.
                    FermaStore.Save(fi, mark, "PL", s, pl.Origin, dir, pl.Level.Id);
                    _r.Created.Add(fi.Id);
                    _r.Plates++;
                    _r.PlateMassKg += massKg;
                }
                catch (Exception ex)
                {
                    _r.Errors.Add($"{pp.Title} ({pp.Node}): {ex.Message}");
                }
            }

            // created holds only members, so the structural material copy applies to framing, not
            // plates; a note reports how many succeeded when not all did.
            if (created.Count > 0)
            {
                _doc.Regenerate();
                int cm = created.Count(CopyStructuralMaterial);
                if (cm < created.Count)
                    _r.Notes.Add($"«Материал несущих конструкций»: {cm}/{created.Count} элементга ёзилди.");
            }

            // Debug geometry runs only for the first truss counted in this result, with the ids
            // created so far.
            if (_r.Trusses == 0)
            {
                FermaDebug.Geometry(_doc, _r.Created, pl.Origin, dir);
            }

            _r.Trusses++;
            // The first placement's origin, direction and level are kept in the result.
            if (_r.Origin == null)
            {
                _r.Origin = pl.Origin;
                _r.Direction = dir;
                _r.Level = pl.Level;
            }
        }
    }

    /// <summary>
    /// Copies the element id held in ADSK_Материал into the structural material: first the built-in
    /// parameter, then any writable element-id parameter with either the Russian or the English
    /// name. Returns false when the source is missing, not an element id or invalid, when nothing
    /// was written, or on any exception.
    /// </summary>
    private static bool CopyStructuralMaterial(FamilyInstance e)
    {
        try
        {
            var src = e.LookupParameter("ADSK_Материал");
            if (src is not { StorageType: StorageType.ElementId }) return false;
            var id = src.AsElementId();
            if (id == null || id == ElementId.InvalidElementId) return false;

            bool any = false;
            var named = e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (named is { IsReadOnly: false })
                any = named.Set(id);
            if (!any)
                foreach (var p in e.GetParameters("Материал несущих конструкций")
                                   .Concat(e.GetParameters("Structural Material")))
                    if (p is { IsReadOnly: false, StorageType: StorageType.ElementId } && p.Set(id))
                        any = true;
            return any;
        }
        catch { return false; }
    }

    /// <summary>
    /// A diagonal gets the support profile when it reaches the first support post. Ends of
    /// diagonals and posts within 1 mm of z = 0 are collected; post is the smallest such x above 1,
    /// or the smallest overall if none is. Example: span 24000 and post 3000: a diagonal 0–3000 or
    /// 21000–24000 matches, while 6000–9000 gets the role default.
    /// </summary>
    private static string ProfileFor(FermaSettings s, FermaMember m,
                                     IList<FermaMember> members, double span)
    {
        if (m.Role == FermaRole.Diagonal && !string.IsNullOrEmpty(s.SupportDiagonalProfile))
        {
            var xs = members.Where(q => q.Role == FermaRole.Diagonal || q.Role == FermaRole.Post)
                .SelectMany(q => new[]
                {
                    Math.Abs(q.Z0) < 1.0 ? q.X0 : double.NaN,
                    Math.Abs(q.Z1) < 1.0 ? q.X1 : double.NaN,
                }).Where(v => !double.IsNaN(v)).ToList();
            if (xs.Count > 0)
            {
                double post = xs.Where(v => v > 1).DefaultIfEmpty(xs.Min()).Min();
                double lo = Math.Min(m.X0, m.X1), hi = Math.Max(m.X0, m.X1);
                if (lo <= post + 1 || hi >= span - post - 1)
                    return s.SupportDiagonalProfile;
            }
        }
        return s.ProfileOf(m.Role);
    }

    /// <summary>Қувурнинг h, b, t — мм.</summary>
    internal static double[] TubeDims(FamilySymbol sym)
    {
        double P(string n)
        {
            var p = sym.LookupParameter(n);
            return p is { StorageType: StorageType.Double } ? p.AsDouble() * MmPerFt : 0;
        }
        // Parameters are read in feet and converted to mm. A missing h falls back to ProfileB, b
        // to h and t to 4, and all three are rounded to 0.1 mm. Example: h stored as 0.328084 ft
        // gives 100.0.
        double h = P("h"), b = P("b"), t = P("t");
        if (h <= 0) h = ProfileB(sym);
        if (b <= 0) b = h;
        if (t <= 0) t = 4;
        return [Math.Round(h, 1), Math.Round(b, 1), Math.Round(t, 1)];
    }

    /// <summary>
    /// Grade and standard are joined by a space; trimming drops that space when either is empty.
    /// </summary>
    private static string Steel(FermaSettings s) => (s.SteelGrade + " " + s.SteelGost).Trim();

    /// <summary>
    /// Section, size and name texts for schedules, cached per type id.
    /// </summary>
    private ProfileTexts Texts(FamilySymbol sym)
    {
        if (_texts.TryGetValue(sym.Id.Value, out var t)) return t;

        var fam = sym.FamilyName ?? "";
        Func<string, bool> has = k => fam.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0;
        // Size comes from the name parameter, then "Тип уголка", then the first dimension group in
        // the type name, else the whole type name. Spaces are removed and Latin x and Cyrillic х
        // become ×. Example: "Гн. 100x4" without either parameter gives "100×4".
        var size = TypeText(sym, "ADSK_Наименование");
        if (string.IsNullOrEmpty(size))
            size = TypeText(sym, "Тип уголка");
        if (string.IsNullOrEmpty(size))
        {
            var mm = Regex.Match(sym.Name ?? "",
                @"\d+(?:[.,]\d+)?(?:\s*[xх×]\s*\d+(?:[.,]\d+)?)+");
            size = mm.Success ? mm.Value : sym.Name;
        }
        size = size.Replace(" ", "").Replace('x', '×').Replace('х', '×');
        // The shape prefix is chosen by substrings of the family name, checked in this order, so a
        // name matching several gets the first.
        var shape = has("Уголк") || has("Уголок") ? "∟"
                  : has("Труба") ? "Гн.□"
                  : has("Швеллер") ? "["
                  : has("Двутавр") ? "I"
                  : has("Тавр") ? "T" : "";
        // Family names containing "Парные" get a "2" prefix, in Section only.
        bool z = has("Парные");
        var pname = TypeText(sym, "ADSK_Наименование профиля");
        var pdoc = TypeText(sym, "ADSK_Обозначение");
        // A space is inserted between the standard abbreviation and its number, e.g. "ГОСТ30245"
        // becomes "ГОСТ 30245".
        if (!string.IsNullOrEmpty(pdoc))
            pdoc = Regex.Replace(pdoc, @"^(ГОСТ|ГОСТ Р)(\d)", "$1 $2");
        t = new ProfileTexts
        {
            Section = (z ? "2" : "") + shape + size,
            Size = shape + size,
            Name = string.IsNullOrEmpty(pname) ? FermaProfiles.NameOf(sym) : pname + (string.IsNullOrEmpty(pdoc) ? "" : " " + pdoc),
        };
        _texts[sym.Id.Value] = t;
        return t;
    }

    /// <summary>
    /// Uses the type's designation parameter when set, else a fixed default text.
    /// </summary>
    private static string PlateName(FamilySymbol sym)
    {
        var pdoc = TypeText(sym, "ADSK_Обозначение");
        if (string.IsNullOrEmpty(pdoc))
            return "Прокат листовой горячекатаный ГОСТ 19903-2015";
        return "Прокат листовой горячекатаный " + pdoc;
    }

    /// <summary>
    /// Returns a string parameter's text, or the formatted value for other storage types, trimmed;
    /// a missing parameter or blank text gives null.
    /// </summary>
    private static string? TypeText(Element e, string name)
    {
        var p = e.LookupParameter(name);
        if (p == null) return null;
        var s = p.StorageType == StorageType.String
            ? p.AsString()
            : p.AsValueString();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>
    /// Rounds to whole mm with .NET's default round-half-to-even, so 2.5 gives "2".
    /// </summary>
    private static string Mm(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);

    // ── Геометрия ─────────────────────────────────────────────────────
    private static double ProfileB(FamilySymbol s)
    {
        // Width in mm: the positive b parameter, else the first number before an x in the type
        // name ("63x5" gives 63; a comma is read as a decimal point), else 63.
        var b = s.LookupParameter("b");
        if (b != null && b.StorageType == StorageType.Double && b.AsDouble() > 0)
            return b.AsDouble() * MmPerFt;
        var mm = Regex.Match(s.Name ?? "", @"(\d+(?:[.,]\d+)?)\s*[xх×]\s*\d");
        if (mm.Success && double.TryParse(mm.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
        return 63;
    }

    /// <summary>
    /// The gap parameter in mm, rounded to a whole number; 10 when the type is null or the
    /// parameter is missing, not a double or not positive.
    /// </summary>
    private static double GapOf(FamilySymbol? s)
    {
        var p = s?.LookupParameter("Толщина прокладки");
        return p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0
            ? Math.Round(p.AsDouble() * MmPerFt) : 10;
    }

    // ── Creation ──────────────────────────────────────────────────────

    private FamilyInstance Create(FamilySymbol sym, Level level, XYZ a, XYZ b, FermaRole role)
    {
        // Chords are created as beams and every other role as a brace.
        var st = role == FermaRole.TopChord || role == FermaRole.BottomChord
            ? StructuralType.Beam : StructuralType.Brace;
        FamilyInstance fi;
        try
        {
            fi = _doc.Create.NewFamilyInstance(Line.CreateBound(a, b), sym, level, st);
        }
        catch
        {
            // Creation is retried only for nearly vertical lines, where the Z change is at least
            // 0.999 of the length. The end is moved along X by a small fixed distance and a note
            // is added; other failures are rethrown.
            var dz = b - a;
            if (Math.Abs(dz.Z) < dz.GetLength() * 0.999)
                throw;
            var step = new XYZ(1, 0, 0);
            fi = _doc.Create.NewFamilyInstance(Line.CreateBound(a, b + step * 0.0032808398950131233),
                sym, level, st);
            _r.Notes.Add("Тик стойкалар 1 мм оғиш билан яратилди (Revit тик связни қабул қилмади).");
        }

        try
        {
            // Automatic joins are turned off at both ends; a failure on either end is ignored.
            StructuralFramingUtils.DisallowJoinAtEnd(fi, 0);
        }
        catch { }
        try
        {
            StructuralFramingUtils.DisallowJoinAtEnd(fi, 1);
        }
        catch { }

        // Top chords of the paired-angle tee family are rolled by π (180°).
        if (role == FermaRole.TopChord && sym.FamilyName.IndexOf("ПарныеУголки_Тавр", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            try
            {
                var roll = fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                if (roll != null && !roll.IsReadOnly)
                    roll.Set(Math.PI);
            }
            catch { }
        }

        // End cut parameters are set to 1 and end rotations to 0; the helpers skip missing,
        // read-only or mismatched parameters.
        SetInt(fi, BuiltInParameter.STRUCTURAL_BEAM_END0_CUT, 1);
        SetInt(fi, BuiltInParameter.STRUCTURAL_BEAM_END1_CUT, 1);

        SetDouble(fi, BuiltInParameter.STRUCTURAL_BEAM_END0_ROTATION, 0);
        SetDouble(fi, BuiltInParameter.STRUCTURAL_BEAM_END1_ROTATION, 0);

        return fi;
    }

    /// <summary>
    /// Writes only when the parameter is present, writable and integer-typed; exceptions are
    /// swallowed, so the call never throws.
    /// </summary>
    private static void SetInt(Element e, BuiltInParameter bip, int v)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(v);
        }
        catch { }
    }

    private static void SetDouble(Element e, BuiltInParameter bip, double v)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(v);
        }
        catch { }
    }
}
