/*
 * Turns parsed DXF drawing content into a plain-text digest of a reinforcement drawing. RebarRows
 * reads rebar specification rows from one table. Summary walks the document's texts and tables and
 * lists view titles, rebar specifications, other tables, bar spacing per mark and notes.
 * NearestTitle ties each table or spacing label to a view title by position. Summary applies an
 * optional comma- or semicolon-separated filter and a character limit to the whole result.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PelraRel._04_Boshlangich_elementlar.DwgModel;

public static class DwgAlbum
{
    // Парсит строки спецификации арматуры: позиция, диаметр Ø, класс стали, длина, количество, масса
    static readonly Regex Dia = new(@"Ø\s*(\d{1,2})\s*([АAСC]\d{3}[СC]?)?", RegexOptions.IgnoreCase);

    public static List<RebarSpecRow> RebarRows(DxfTable t)
    {
        var list = new List<RebarSpecRow>();
        // Group starts as the first row's joined text when that row has no Ø cell. Any later short
        // label row replaces it, and each parsed row takes the group in force when it is read.
        string group = (t.Rows.Count>0 && !t.Rows[0].Any(c=>Dia.IsMatch(c))) ? string.Join(" ",t.Rows[0]).Trim() : "";
        foreach (var r in t.Rows)
        {
            // The diameter cell should also name a steel class. Only rows with an "L=" cell fall
            // back to a bare Ø cell.
            int di = r.FindIndex(c=>Dia.Match(c).Groups[2].Success && Dia.Match(c).Groups[2].Length>0);
            if (di < 0 && r.Any(c=>c.StartsWith("L=",StringComparison.Ordinal))) di = r.FindIndex(c=>Dia.IsMatch(c)); // "L= Ø25 450212 13.5 ..."
            // A skipped row becomes the new group only if it has one or two cells, no Ø, and a
            // non-numeric first cell.
            if (di < 0) { if (r.Count<=2 && !r.Any(c=>Dia.IsMatch(c)) && r.Count>0 && !Num(r[0],out _)) group=string.Join(" ",r).Trim(); continue; }
            var m = Dia.Match(r[di]);
            // Steel is uppercased and Latin A/C are mapped to Cyrillic А/С, so both spellings give
            // one string.
            var row = new RebarSpecRow { Group=group, Pos=r[0], DiameterMm=int.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture),
                Steel = (m.Groups[2].Value??"").ToUpperInvariant().Replace('A','А').Replace('C','С') };
            // числа после диаметра: длина, количество, …, масса; ячейки «п.м»/«общ» дают 0
            var nums=new List<double>(); bool totalMarked=false;
            // Example: cells "1","Ø12А500С","2400","15","36.0","32.0" give nums [2400,15,36,32],
            // so length 2400, count 15 and mass 32. Non-numeric cells are dropped and do not shift
            // positions.
            for (int i=di+1;i<r.Count;i++)
            {
                if (r[i].IndexOf("п.м",StringComparison.OrdinalIgnoreCase)>=0 || r[i].IndexOf("общ",StringComparison.OrdinalIgnoreCase)>=0) { totalMarked=true; nums.Add(0); continue; }
                if (Num(r[i].Replace("L=","").Trim(), out var v)) nums.Add(v);
            }
            if (nums.Count>=1) { row.LengthMm = totalMarked && nums[0]==0 ? 0 : nums[0]; }
            if (nums.Count>=2) row.Count = (int)Math.Round(nums[1]);
            if (nums.Count>=4) row.MassKg = nums[3];
            list.Add(row);
        }
        return list;
    }
    /// <summary>
    /// Comma decimals and spaces are normalized before an invariant parse, so "1 234,5" reads as
    /// 1234.5.
    /// </summary>
    static bool Num(string s, out double v) => double.TryParse((s??"").Replace(',','.').Replace(" ",""), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    // Читаемая сводка: виды по подписям, спецификации арматуры, другие таблицы, шаги по маркам, примечания
    public static string Summary(DxfDocument d, string? filter = null, int maxChars = 12000)
    {
        // An empty filter accepts everything. Otherwise any trimmed term found case-insensitively
        // as a substring passes.
        bool ok(string s) => string.IsNullOrWhiteSpace(filter) || filter.Split(new[]{',', ';'}, StringSplitOptions.RemoveEmptyEntries).Any(f=>s.IndexOf(f.Trim(),StringComparison.OrdinalIgnoreCase)>=0);
        var sb = new StringBuilder();
        // виды: подписи в слое «Заголовки»/начинающиеся с Схема/План/Разрез и т.п.
        var titles = d.Texts.Where(t=>t.Layer.IndexOf("Заголов",StringComparison.OrdinalIgnoreCase)>=0 ||
                                      (Regex.IsMatch(t.Text,@"^(Схема|План|Разрез|Сечение|Развертка|Развёртка|Узел|Выпуск)",RegexOptions.IgnoreCase) && t.Text.Length<160))
                          .GroupBy(t=>t.Text).Select(g=>g.First()).OrderByDescending(t=>t.Y).ThenBy(t=>t.X).ToList();
        // Titles are deduplicated by text, keeping the first, and ordered top to bottom then left
        // to right. This order also settles ties in NearestTitle.
        sb.AppendLine("ВИДЛАР (сарлавҳа @ x,y мм):");
        foreach (var vt in titles.Where(t=>ok(t.Text)).Take(60)) sb.AppendLine("- "+vt.Text.Replace('\n',' ')+" @"+P(vt.X)+","+P(vt.Y));
        sb.AppendLine("АРМАТУРА СПЕЦИФИКАЦИЯЛАРИ:");
        foreach (var t in d.Tables)
        {
            var rb = RebarRows(t);
            if (rb.Count==0) continue;
            var title = NearestTitle(titles, t.X, t.Y);
            if (!ok(t.Title+" "+title)) continue;
            sb.AppendLine("* жадвал @"+P(t.X)+","+P(t.Y) + (title!=null?" (яқин вид: "+title+")":""));
            foreach (var g in rb.GroupBy(r=>r.Group)) sb.AppendLine("  ["+(string.IsNullOrEmpty(g.Key)?"—":g.Key)+"] "+string.Join("; ",g.Select(r=>r.ToString())));
        }
        sb.AppendLine("БОШҚА ЖАДВАЛЛАР:");
        // Tables are parsed again here. Only those yielding no rebar rows are listed, filtered on
        // all their cell text and cut to 12 rows.
        foreach (var t in d.Tables.Where(t=>DwgAlbum.RebarRows(t).Count==0))
        {
            if (!ok(string.Join(" ",t.Rows.SelectMany(r=>r)))) continue;
            sb.AppendLine("* @"+P(t.X)+","+P(t.Y)+": "+string.Join(" / ",t.Rows.Take(12).Select(r=>string.Join(" | ",r))));
        }
        var stepLabels = d.Texts.Where(t=>t.Text.Trim()=="шаг").ToList();
        var posOnly = d.Texts.Select(t=>new{t,m=Regex.Match(t.Text,@"^\s*([А-ЯA-Z]\s?\d{1,2})\s*[\n ]\s*шаг\s+(\d{2,4})",RegexOptions.IgnoreCase)}).Where(x=>x.m.Success).ToList();
        if (stepLabels.Count>0 || posOnly.Count>0)
        {
            sb.AppendLine("МАРКАЛАРДАГИ ҚАДАМЛАР (вид бўйича):");
            var byTitle = new Dictionary<string,List<string>>();
            void add(double x,double y,string item){ var t=NearestTitle(titles,x,y)??"?"; if(!byTitle.TryGetValue(t,out var l)) byTitle[t]=l=new(); l.Add(item); }
            foreach (var s in stepLabels)
            {
                // The spacing value is the nearest two-to-four-digit text on the same line, within
                // 5 units vertically and up to 1500 units to the right.
                var num = d.Texts.Where(t=>t!=s && Math.Abs(t.Y-s.Y)<5 && t.X>s.X && t.X-s.X<1500 && Regex.IsMatch(t.Text.Trim(),@"^\d{2,4}$")).OrderBy(t=>t.X-s.X).FirstOrDefault();
                if (num==null) continue;
                // The mark is searched above the label within 1200 units each way, preferring the
                // smallest sum of vertical and horizontal offsets.
                var pos = d.Texts.Where(t=>Regex.IsMatch(t.Text.Trim(),@"^[А-ЯA-Z]?\d{1,2}\*?$") && t.Y>s.Y && t.Y-s.Y<1200 && Math.Abs(t.X-s.X)<1200).OrderBy(t=>t.Y-s.Y+Math.Abs(t.X-s.X)).FirstOrDefault();
                var posText = pos?.Text.Trim();
                // буквенная часть марки может стоять отдельным текстом левее номера
                if (pos!=null && Regex.IsMatch(posText!,@"^\d"))
                {
                    var letter=d.Texts.Where(t=>Regex.IsMatch(t.Text.Trim(),@"^[А-ЯA-Z]$") && Math.Abs(t.Y-pos.Y)<5 && t.X<pos.X && pos.X-t.X<400).OrderBy(t=>pos.X-t.X).FirstOrDefault();
                    if (letter!=null) posText=letter.Text.Trim()+posText;
                }
                add(s.X,s.Y,(posText!=null?"поз."+posText+" ":"")+"шаг "+num.Text.Trim());
            }
            // Texts that hold both a mark and "шаг" with a number are added directly, with spaces
            // removed from the mark.
            foreach (var p in posOnly) add(p.t.X,p.t.Y,"поз."+p.m.Groups[1].Value.Replace(" ","")+" шаг "+p.m.Groups[2].Value);
            // Entries sit under their nearest title or "?", and repeats are collapsed with a
            // ×count suffix.
            foreach (var kv in byTitle.Where(kv=>ok(kv.Key))) sb.AppendLine("- "+kv.Key+": "+string.Join(", ",kv.Value.GroupBy(x=>x).Select(g=>g.Key+(g.Count()>1?" ×"+g.Count():""))));
        }
        // изоҳлар (толщина, бетон, защитный слой)
        sb.AppendLine("ИЗОҲЛАР (қалинлик, бетон, ҳимоя қатлами, арматура):");
        var notes = d.Texts.Where(t=>t.Text.Length>=8 && Regex.IsMatch(t.Text,@"толщ|плита|стена|стен[аы]|бетон|защитн|арматур|шаг|Ø|мм\b|B\d{1,2}|В\d{1,2}",RegexOptions.IgnoreCase))
            .GroupBy(t=>t.Text).Select(g=>g.First()).Where(t=>ok(t.Text)).OrderByDescending(t=>t.Y).Take(30);
        foreach (var t in notes) sb.AppendLine("- "+Short(t.Text,250)+" @"+P(t.X)+","+P(t.Y));
        // The notice is appended after the first maxChars characters, so the result can exceed
        // maxChars.
        var s2=sb.ToString(); return s2.Length<=maxChars ? s2 : s2[..maxChars]+"\n… (қисқартирилди — filter билан аниқроқ сўранг)";
    }
    static string P(double v)=>v.ToString("0",CultureInfo.InvariantCulture);
    static string Short(string s,int n){s=s.Replace('\n',' ');return s.Length<=n?s:s[..n]+"…";}
    public static string? NearestTitle(List<DxfText> titles,double x,double y)
    {
        DxfText? best=null; double bd=double.MaxValue;
        // Horizontal offsets up to 20000 cost nothing and beyond that count at half weight. A
        // title at dy 3000, dx 25000 scores 3000+2500=5500. The first lowest score wins, and a
        // best score of 40000 or more gives null.
        foreach (var t in titles) { double dy=Math.Abs(t.Y-y), dx=Math.Max(0,Math.Abs(t.X-x)-20000); double d=dy*1.0+dx*0.5; if (d<bd){bd=d;best=t;} }
        return best!=null && bd<40000 ? best.Text.Replace('\n',' ') : null;
    }
}
