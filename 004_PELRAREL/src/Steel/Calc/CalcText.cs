/*
 * Turns warning strings that begin with "!" into localized text. Local strips the leading markers
 * and tries each regex in Map in order. The first one that matches expands that entry's
 * replacement template, chosen through Lang.Pick, with the captured groups. Text that no pattern
 * matches is returned only trimmed.
 */
using System.Text.RegularExpressions;

using PelraRel.Core.Localization;

namespace PelraRel.Steel.Calc;

/// <summary>
/// «! …» matn-ibora tarjimasi.
/// </summary>
internal static class CalcText {
    /// <summary>
    /// Each entry pairs a ^-anchored pattern with two replacement templates. In a template, $1, $2
    /// and $3 refer to the pattern's capture groups, so a template can use only as many groups as
    /// its regex captures. Entry order matters because the first match wins.
    /// </summary>
    private static readonly (Regex Re, string Uz, string Ru)[] Map = {
        (new(@"^Sharnirli bazaga moment berilgan va plita ajraladi"),
            "Шарнирли базага момент берилган ва плита ажралади — қаттиқ база танланг.",
            "На шарнирную базу задан момент, плита отрывается — выберите жёсткую базу."),
        (new(@"^(\S+) po'lati t = (\d+) mm uchun jadvalda yo'q"),
            "$1 пўлати t = $2 мм учун жадвалда йўқ — бошқа пўлат танланг.",
            "Сталь $1 для t = $2 мм отсутствует в таблице — выберите другую сталь."),
        (new(@"^Plita qalinligi (\d+) mm > (\d+) mm"),
            "Плита қалинлиги $1 мм > $2 мм — қовурға ёки траверса керак.",
            "Толщина плиты $1 мм > $2 мм — нужны рёбра или траверса."),
        (new(@"^Traversa choki 85"),
            "Траверса чоки 85·βf·kf дан узун — траверсани қалинлаштиринг ёки қовурға қўшинг.",
            "Шов траверсы длиннее 85·βf·kf — утолщите траверсу или добавьте рёбра."),
        (new(@"^Tokcha choki: kf,min = (\d+) mm"),
            "Токча чоки: kf,min = $1 мм > 1,2·tf — kf = $1 қабул қилинди.",
            "Шов полки: kf,min = $1 мм > 1,2·tf — принят kf = $1."),
        (new(@"^Devor choki: kf,min = (\d+) mm"),
            "Девор чоки: kf,min = $1 мм > 1,2·tw — kf = $1 қабул қилинди.",
            "Шов стенки: kf,min = $1 мм > 1,2·tw — принят kf = $1."),
        (new(@"^Chok yetmaydi"),
            "Чок етмайди: колонна учини фрезерлаш ёки қовурғалар керак.",
            "Шва недостаточно: нужна фрезеровка торца колонны или рёбра."),
        (new(@"^Siljish ishqalanish"),
            "Силжиш ишқаланиш билан қопланмайди — плита остига упор керак.",
            "Сдвиг не воспринимается трением — нужен упор под плитой."),
        (new(@"^Anker M(\d+): kerakli uzunlik (\d+) mm .*? (\d+) mm qabul"),
            "Анкер M$1: керакли узунлик $2 мм стандарт қатордан узун — $3 мм қабул қилинди, ГОСТ 24379.1 бўйича текширинг.",
            "Анкер M$1: требуемая длина $2 мм больше стандартного ряда — принято $3 мм, проверьте по ГОСТ 24379.1."),
        (new(@"^Sharnirli tugunga moment"),
            "Шарнирли тугунга момент берилган — у ҳисобга олинмади (қаттиқ тугун танланг).",
            "На шарнирный узел задан момент — он не учтён (выберите жёсткий узел)."),
        (new(@"^Fasonkaga (\d+) ta bolt kerak, faqat (\d+) ta"),
            "Фасонкага $1 та болт керак, фақат $2 та сиғади — болт диаметрини оширинг ёки иккинчи қатор қўшинг.",
            "Для фасонки нужно $1 болтов, помещается только $2 — увеличьте диаметр болтов или добавьте второй ряд."),
    };

    /// <summary>«! …» matnini joriy tilga aylantiradi; moslik bo'lmasa — qaytarilgani.</summary>
    public static string Local(string w) {
        // Null or empty input is returned unchanged, so the caller gets back exactly what it
        // passed.
        if (string.IsNullOrEmpty(w)) return w;
        // Removes any run of leading '!' and space characters in any mix. For example, "! Chok
        // yetmaydi" becomes "Chok yetmaydi", which the ^-anchored patterns need in order to match.
        var trimmed = w.TrimStart('!', ' ');
        foreach (var (re, uz, ru) in Map) {
            var m = re.Match(trimmed);
            // Result fills the template's $n placeholders with the captured groups. For example,
            // "Plita qalinligi 45 mm > 40 mm" gives $1 = 45 and $2 = 40.
            if (m.Success) return m.Result(Lang.Pick(uz, ru));
        }
        // The fallback is the trimmed text, not the original, so the leading markers are dropped
        // even when nothing matches.
        return trimmed;
    }
}
