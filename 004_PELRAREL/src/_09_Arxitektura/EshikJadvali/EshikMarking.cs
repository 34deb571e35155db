/*
 * Writes marks onto door and curtain-wall types or instances. Doors are grouped into types and
 * sorted by the position of their section in the given list, then by area from largest to
 * smallest, then by width, height and name. Apply gives each type the next number after a prefix,
 * and in curtain mode it keeps a separate counter for each prefix. FillCurtainMarks fills only
 * empty curtain marks, reusing a mark the type already has or continuing from the highest number
 * found for that prefix. Grouped elements and failed writes are counted and turned into warnings.
 */
using Autodesk.Revit.DB;

namespace PelraRel._09_Arxitektura.EshikJadvali;

/// <summary>
/// Эшик ва витраж турларига «Марка» ёзади: блок тартиби бўйича, сўнг юза бўйича КАТТАДАН кичигига.
/// </summary>
public static class EshikMarking
{
      /// <summary>
      /// Parameter name looked up first on the type, and on each instance only when the type lacks
      /// it.
      /// </summary>
      public const string Param = "ADSK_Марка";   // тур параметри

    /// <summary>
    /// Эшик: ҳар турга prefix + тартиб рақами (турда, тур параметри бўлмаса — экземплярда).
    /// Витраж — ВВ-/ВН- 1…N (экземпляр «Марка»си).
    /// </summary>
    public static int Apply(Document doc, List<DoorInfo> doors, string prefix,
                            List<string> sections, List<string> warnings, List<string> report)
    {
        prefix ??= string.Empty;
        // Maps a section to its index in sections; an unknown section or a null list gives
        // int.MaxValue, so those types sort last, e.g. with ["A","B"], "B" gives 1 and "C" gives
        // MaxValue.
        var secIdx = new Func<string, int>(sec =>
        {
            var i = sections != null ? sections.IndexOf(sec ?? string.Empty) : -1;
            return i >= 0 ? i : int.MaxValue;
        });
        // In curtain mode the grouping key also includes width, height and CurtainSig, so one
        // symbol in two sizes gets two numbers.
        bool curtain = JadvalKind.Current.IsCurtain;
        // Sec is the most frequent section among the type's doors, and W and H come from the first
        // door; the area is multiplied as long so large millimetre sizes cannot overflow int, and
        // the name is the last tie-break.
        var types = doors.Where(d => d.El != null && d.Type != null)
            .GroupBy(d => curtain ? d.SymbolId + "|" + d.WidthMm + "|" + d.HeightMm + "|" + d.CurtainSig : d.SymbolId.ToString())
            .Select(g => new { Type = g.First().Type,
                               Sec = g.GroupBy(d => d.Section).OrderByDescending(x => x.Count()).First().Key,
                               W = g.First().WidthMm, H = g.First().HeightMm, Doors = g.ToList() })
            .OrderBy(t => secIdx(t.Sec)).ThenByDescending(t => (long)t.W * t.H).ThenByDescending(t => t.W).ThenByDescending(t => t.H)
            .ThenBy(t => t.Type.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (curtain)    // ҳар префикс ўз рақамлашига эга
        {
              // Each type bumps the counter of its own prefix, so types with prefixes ВН-, ВВ-,
              // ВН- become ВН-1, ВВ-1, ВН-2.
              var uyaMap = new Dictionary<string, int>();
              int mbDone = 0, mbBad = 0, mbGrouped = 0;
            foreach (var t in types)
            {
                  string pfx = CurtainPrefix(t.Type, prefix);
                  uyaMap.TryGetValue(pfx, out int u);
                  uyaMap[pfx] = ++u;
                  foreach (var d in t.Doors)
                  {
                        // Instances inside a group are counted as grouped and left unwritten.
                        if (IsGrouped(d.El)) { mbGrouped++; continue; }
                        var p = d.El.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        // A missing Mark parameter or a rejected write counts as bad.
                        if (p != null && Set(p, pfx + u)) mbDone++; else mbBad++;
                  }
            }
            ReportCurtain(mbDone, mbBad, mbGrouped, warnings, report);
            return mbDone;
        }

        // q runs over all types in sorted order, so the third type gets prefix + 3.
        int q = 0, done = 0, bad = 0, grouped = 0;
        bool hasParam = false;
        foreach (var t in types)
        {
            q++;
            string value = prefix + q;
            var p = t.Type.LookupParameter(Param);
            // When the type carries the parameter, one write covers every instance of that type,
            // so done or bad grows by the type's door count and the instance loop is skipped.
            if (p != null)
            {
                hasParam = true;
                if (Set(p, value)) done += t.Doors.Count; else bad += t.Doors.Count;
                continue;
            }
            foreach (var d in t.Doors)
            {
                // Группа ичидаги экземплярга ёзилмайди.
                if (d.El.GroupId != null && d.El.GroupId != ElementId.InvalidElementId) { grouped++; continue; }
                var p2 = d.El.LookupParameter(Param);
                // An instance without the parameter counts as bad and does not set hasParam.
                if (p2 == null) { bad++; continue; }
                hasParam = true;
                if (Set(p2, value)) done++; else bad++;
            }
        }
        string plural = JadvalKind.Current.Plural;
        // No type or instance had the parameter: only a warning is added and no report line, even
        // if grouped instances were counted.
        if (!hasParam)
        {
            warnings.Add($"Маркировка қилинмади: {plural}да «{Param}» параметри йўқ (ADSK шаблони параметри).");
            return 0;
        }
        report.Add(PelraRel.Core.Localization.Lang.Pick(
            $"Маркировка: {types.Count} та тур → {prefix}1 … {prefix}{types.Count} (юза бўйича, энг каттаси биринчи), {done} та элемент.",
            $"Маркировка: типов {types.Count} → {prefix}1 … {prefix}{types.Count} (по площади, сначала наибольший), элементов: {done}."));
        if (bad > 0) warnings.Add($"Маркировка: {bad} та элементга ёзилмади (параметр йўқ ёки ўзгартириб бўлмайди).");
        if (grouped > 0) warnings.Add($"Маркировка: {grouped} та элемент группа ичида — {Param} экземплярга ёзилмади (маркани турда сақланг ёки группани таҳрирлаб ёзинг).");
        return done;
    }

    // Витраж префикси девор вазифасидан: ташқи — «ВН-», ички — «ВВ-», бошқаси — fallback.
    public static string CurtainPrefix(ElementType type, string fallback)
    {
        // Only WallType with Exterior or Interior function gets a fixed prefix; any other type
        // uses fallback, and null becomes empty.
        if (type is WallType cw && cw.Function == WallFunction.Exterior) return "ВН-";
        if (type is WallType cw2 && cw2.Function == WallFunction.Interior) return "ВВ-";
        return fallback ?? string.Empty;
    }

    /// <summary>
    /// Маркаси бўш витражларга «Марка» ёзади: турда бор марка бўлса шу олинади, бўлмаса
    /// префикс бўйича мавжуд энг катта рақамдан давом этилади. Қўлда қўйилган маркалар ўзгармайди.
    /// </summary>
    public static int FillCurtainMarks(List<DoorInfo> doors, string fallbackPrefix,
                                       List<string> warnings, List<string> report)
    {
        // Trimmed instance Mark; empty when the parameter is missing or holds null.
        string mark(DoorInfo d)
        {
            var p = d.El.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            return p == null ? string.Empty : (p.AsString() ?? string.Empty).Trim();
        }
        // Тур = символ + эн + баландлик + CurtainSig.
        var types = doors.Where(d => d.El != null)
            .GroupBy(d => d.SymbolId + "|" + d.WidthMm + "|" + d.HeightMm + "|" + d.CurtainSig)
            .OrderByDescending(g => (long)g.First().WidthMm * g.First().HeightMm).ToList();
        // Ҳар префикс бўйича банд энг катта рақам.
        var occupied = new Dictionary<string, int>();
        // Finds the highest numeric suffix per prefix, e.g. marks ВН-3 and ВН-7 give 7 for ВН-; an
        // empty prefix or a suffix that is not an integer is ignored.
        foreach (var d in doors.Where(x => x.El != null))
        {
            var pfx = CurtainPrefix(d.Type, fallbackPrefix);
            var m = mark(d);
            if (pfx.Length > 0 && m.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(m.Substring(pfx.Length), out var n))
            {
                occupied.TryGetValue(pfx, out int mx);
                if (n > mx) occupied[pfx] = n;
            }
        }
        int done = 0;
        int bad = 0;
        int grouped = 0;
        foreach (var g in types)
        {
              // A type whose instances are all marked is skipped entirely, so manual marks stay as
              // they are.
              var lost = g.Where(d => mark(d).Length == 0).ToList();   // маркасизлар
              if (lost.Count == 0) continue;
              // The first non-empty mark in the type is copied onto its unmarked instances.
              var existing = g.Select(mark).FirstOrDefault(m => m.Length > 0);
              // The counter is stored back, so with 7 occupied this type gets ВН-8 and the next
              // new ВН- type gets ВН-9.
              if (existing == null)   // турда ҳали марка йўқ — янги рақам
              {
                    var px = CurtainPrefix(g.First().Type, fallbackPrefix);
                    occupied.TryGetValue(px, out int mxd);
                    occupied[px] = ++mxd;
                    existing = px + mxd;
              }
            foreach (var d in lost)
            {
                if (IsGrouped(d.El)) { grouped++; continue; }   // группадагига ёзилмайди
                var p = d.El.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (p != null && Set(p, existing)) done++; else bad++;
            }
        }
        ReportCurtain(done, bad, grouped, warnings, report);
        return done;
    }

    /// <summary>
    /// A GroupId that is set and not InvalidElementId means the element is a group member.
    /// </summary>
    private static bool IsGrouped(Element e) =>
        e.GroupId != null && e.GroupId != ElementId.InvalidElementId;

    private static void ReportCurtain(int done, int bad, int grouped, List<string> warnings, List<string> report)
    {
          // The report line is added only when something was written and a report list was passed.
          if (done > 0 && report != null)
              report.Add(PelraRel.Core.Localization.Lang.Pick(
                  "Витраж «Марка» ёзилди: " + done + " та (ВН-… / ВВ-…).",
                  "Марка витражей записана: " + done + " шт. (ВН-… / ВВ-…)."));
          if (bad > 0) warnings.Add($"Витраж: {bad} та элементга «Марка» ёзилмади.");
          if (grouped > 0) warnings.Add($"Витраж: {grouped} та элемент группа ичида — «Марка» ёзилмади.");
    }

    private static bool Set(Parameter p, string v)
    {
        // Read-only or non-string parameters return false without an attempt, and an exception
        // from Set also returns false, so callers count these as bad.
        if (p.IsReadOnly || p.StorageType != StorageType.String) return false;
        try { return p.Set(v); } catch { return false; }
    }
}
