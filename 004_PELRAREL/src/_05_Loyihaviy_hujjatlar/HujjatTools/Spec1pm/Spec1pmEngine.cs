/*
 * Builds the per-linear-metre schedule by writing parameters onto Revit elements. Recompute groups
 * every marked non-rebar element by its mark and has Spec1pmCalc analyse each host and build the
 * rows. It then numbers positions across all groups and writes the row values onto the hosts'
 * rebar. Spare rebar elements of a group are reused to carry its title, concrete and materials
 * rows. Rebar that held schedule data before the run but gets none now has its order and detail
 * position reset to zero.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PelraRel.Core.Localization;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Spec1pm;

/// <summary>"Спецификация на 1 п.м" — маркаланган ташувчи элементлар ва уларга
/// тегишли арматура бўйича марка жадвалини ҳисоблайди.
/// Устунлар: Поз | Обозн | Наименование и техн. характеристика | Кол | Масса+Примеч</summary>
public static class Spec1pmEngine
{
    /// <summary>Моделни қайта ҳисоблайди ва маркали элементлар ҳамда уларнинг арматурасига
    /// жадвал параметрларини ёзади; энди ишлатилмаётган арматура ёзувлари тозаланади.
    /// warnings — ҳисоблашда аниқланган муаммолар (масалан, узунлиги аниқланмаган элементлар).</summary>
    public static List<MarkGroup> Recompute(Document doc, List<string>? warnings)
    {
        // ── 0. До/после: жорий маркаланган элементлар рўйхати ─────────────
        var marked = Spec1pmParams.Marked(doc);
        // Captured before anything is written, so step 4 can find rebar that was in the schedule
        // last time but is not written this time.
        var prevRebarIds = marked.Where(IsRebar).Select(e => e.Id).ToList();
        var owners = marked.Where(e => !IsRebar(e)).ToList();

        // Built once and passed to every Analyze call below.
        var rebarMap = Spec1pmCalc.RebarByHost(doc);

        // ── 1. Марка бўйича гуруҳлаш ──────────────────────────────────────
        var byMark = new Dictionary<string, MarkGroup>(StringComparer.Ordinal);
        foreach (var owner in owners)
        {
            var mk = Spec1pmCalc.MarkOf(owner);
            if (mk.Length == 0)
            {
                Spec1pmParams.SetInt(owner, "PELRAREL_SP_TARTIB", 0);   // маркали эмас — чиқарилади
                continue;
            }
            var info = Spec1pmCalc.Analyze(doc, owner, rebarMap);
            // Hosts whose analysed length is 1 mm or less are skipped entirely, so their
            // PELRAREL_SP_TARTIB keeps whatever value it had before.
            if (info.LenMm <= 1.0)
            {
                warnings?.Add("«" + mk + "»: " + Lang.Pick("элемент узунлиги аниқланмади", "длина элемента не определена") + " (Id " + owner.Id.Value + ").");
                continue;
            }
            if (!byMark.TryGetValue(mk, out var g))
            {
                // The group name comes from the first host seen with that mark;
                // PELRAREL_SP_EL_NOMI on later hosts of the same mark is ignored.
                var smz = Spec1pmParams.GetText(owner, "PELRAREL_SP_EL_NOMI");
                byMark[mk] = g = new MarkGroup { Mark = mk, Name = smz.Length > 0 ? smz : Spec1pmCalc.GuessName(doc, owner) };
            }
            g.Hosts.Add(info);
        }

        // Natural ordering of the marks sets Order 1, 2, ... in the loop below, and BuildRows must
        // fill each group's Rows before step 2 reads them.
        var groups = byMark.Values.OrderBy(g => g.Mark, Spec1pmCalc.Natural.Instance).ToList();
        for (var i = 0; i < groups.Count; i++)
        {
            groups[i].Order = i + 1;
            Spec1pmCalc.BuildRows(groups[i]);
            // Бир маркага кирган элементлар турли арматурали бўлса — огоҳлантиришга қайд қўйамиз.
            if (warnings != null && groups[i].Hosts.Select(h => h.Signature).Distinct().Count() > 1)
                warnings.Add("«" + groups[i].Mark + "»: "
                    + Lang.Pick("маркадаги элементлар арматураси бир хил эмас — ўртача қиймат олинди.", "армирование элементов марки различается — взято среднее."));
        }

        // ── 2. Позиция рақами: PosKey бўйича кетма-кет ─────────────────────
        // Бир хил калитли стерженлар бир позицияга олинади.
        var posByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var g in groups)
            foreach (var r in g.Rows)
            {
                // Numbers are handed out in first-seen order across the sorted groups: if group 1
                // has keys k1, k2 and group 2 has k2, k3, the rows get positions 1, 2, 2, 3, and a
                // row whose Sort is "x" becomes "x|0002".
                if (!posByKey.TryGetValue(r.PosKey, out var p)) posByKey[r.PosKey] = p = posByKey.Count + 1;
                r.Pos = p;
                // Иккиламчи калит: позиция устма-уст тушганда ҳам (MARK, POZ)
                // шу тартибда барқарор тизилсин.
                r.Sort += "|" + p.ToString("0000", CultureInfo.InvariantCulture);
            }

        // ── 3. Ёзиб чиқиш ─────────────────────────────────────────────────
        var written = new HashSet<ElementId>();
        foreach (var g in groups)
        {
            foreach (var h in g.Hosts)
            {
                Spec1pmParams.SetInt(h.E, "PELRAREL_SP_TARTIB", g.Order);
                written.Add(h.E.Id);
            }

            foreach (var r in g.Rows)
            {
                // The displayed position is the first bar's trimmed prefix parameter followed by
                // the number, with an asterisk for bent bars, e.g. prefix "К" and position 3 give
                // "К3" or "К3*".
                var poz = Spec1pmParams.GetText(r.Sample.Rebar, "ADSK_Деталь_Префикс").Trim()
                          + r.Pos + (r.Kind == BarKind.Bent ? "*" : "");
                foreach (var rb in r.Rebars)
                {
                    written.Add(rb.Id);
                    // Every bar of a row gets identical row text with section 1.
                    Write(rb, g.Order, 1, r.Sort, poz, r.Oboz, r.Nomi, r.Soni, r.Massa, r.Izoh);
                    Spec1pmParams.SetInt(rb, "PELRAREL_SP_DETAL_POZ", r.DetalPoz);
                    Spec1pmParams.SetText(rb, "PELRAREL_SP_BOSH", string.Empty);
                    Spec1pmParams.SetText(rb, "ADSK_Позиция", r.Pos.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Сарлавҳа, бетон ва материал қаторлари учун ортиқча арматура элементлари.
            var fillers = new Queue<Element>(g.Rows.Where(r => r.Rebars.Count > 1)
                .OrderByDescending(r => r.Rebars.Count).SelectMany(r => r.Rebars.Skip(1)));
            // With name "Балка", mark "Б1" and 12.5 m, the title reads "Балка Б1 (всего 12.5
            // п.м)"; an empty name leaves only the mark after Trim.
            var title = (g.Name + " " + g.Mark).Trim()
                        + " (всего " + g.LenM.ToString("0.0#", CultureInfo.InvariantCulture) + " п.м)";
            // Format "0.0##" keeps one to three decimals, so 0.25 becomes "0.25м³".
            var per = g.ConcretePerM.ToString("0.0##", CultureInfo.InvariantCulture) + "м³";
            // Fillers are the second and later bars of multi-bar rows, with the rows that have the
            // most bars first. Write overwrites a filler's bar-row values, but its detail position
            // and ADSK_Позиция stay as set above. Fillers go to the title (section 0), then
            // concrete (3), then materials (2). A shortage drops rows from the end, and only the
            // first two shortages warn.
            if (fillers.Count > 0) Write(fillers.Dequeue(), g.Order, 0, "0", "", "", title, "", "", "на 1 п.м");
            else warnings?.Add("«" + g.Mark + "»: " + Lang.Pick("сарлавҳа қатори учун арматура элементи етмади.", "не хватило элемента армирования для строки заголовка."));
            if (fillers.Count > 0) Write(fillers.Dequeue(), g.Order, 3, "3", "", "", g.ConcreteName, "", "", per);
            else warnings?.Add("«" + g.Mark + "»: " + Lang.Pick("бетон қатори учун арматура элементи етмади.", "не хватило элемента армирования для строки бетона."));
            if (fillers.Count > 0) Write(fillers.Dequeue(), g.Order, 2, "2", "", "", "Материалы", "", "", "на 1 п.м");
            // A group with no rows also has no fillers, so it has already received both shortage
            // warnings above.
            if (g.Rows.Count == 0) warnings?.Add("«" + g.Mark + "»: " + Lang.Pick("арматура топилмади.", "армирование не найдено."));
        }

        // ── 4. Эски, энди маркаси ёки арматураси йўқолган ёзувларни тозалаш ─
        foreach (var id in prevRebarIds)
        {
            // Ids written in step 3, whether as host or as bar, keep their new values.
            if (written.Contains(id)) continue;
            var e = doc.GetElement(id);
            Spec1pmParams.SetInt(e, "PELRAREL_SP_TARTIB", 0);
            Spec1pmParams.SetInt(e, "PELRAREL_SP_DETAL_POZ", 0);
        }
        return groups;
    }

    /// <summary>
    /// Writes one schedule row's values onto a single element; PELRAREL_SP_GURUH is always cleared.
    /// </summary>
    private static void Write(Element e, int order, int bolim, string sort, string poz,
        string oboz, string nomi, string soni, string massa, string izoh)
    {
        Spec1pmParams.SetInt(e, "PELRAREL_SP_TARTIB", order);
        Spec1pmParams.SetInt(e, "PELRAREL_SP_BOLIM", bolim);
        Spec1pmParams.SetText(e, "PELRAREL_SP_GURUH", string.Empty);
        Spec1pmParams.SetText(e, "PELRAREL_SP_SORT", sort);
        Spec1pmParams.SetText(e, "PELRAREL_SP_POZ", poz);
        Spec1pmParams.SetText(e, "PELRAREL_SP_OBOZ", oboz);
        Spec1pmParams.SetText(e, "PELRAREL_SP_NOMI", nomi);
        Spec1pmParams.SetText(e, "PELRAREL_SP_SONI", soni);
        Spec1pmParams.SetText(e, "PELRAREL_SP_MASSA", massa);
        Spec1pmParams.SetText(e, "PELRAREL_SP_IZOH", izoh);
    }

    /// <summary>
    /// Both free-form Rebar and RebarInSystem count as rebar when the marked elements are split.
    /// </summary>
    public static bool IsRebar(Element e) => e is Rebar or RebarInSystem;
}
