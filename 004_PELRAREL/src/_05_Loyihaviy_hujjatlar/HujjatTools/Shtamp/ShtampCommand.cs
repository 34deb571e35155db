/*
 * Gathers every writable text parameter of the project information, each sheet and the title
 * blocks placed on those sheets, shows them in one form, and writes the new values back in a
 * single transaction. Execute collects values through Collect into a map keyed by scope and name,
 * builds one StampRow per distinct parameter, and uses AddHints to set sort priority and hints.
 * After the form closes, project rows are written once and sheet and title-block rows are written
 * once per selected sheet. Writing a sheet's built-in signature parameter also copies the surname
 * into matching «фамилия» parameters through SyncSignature, and the counts are reported at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Common;
using PelraRel.Core.Feedback;
using PelraRel.Core.Licensing;
using PelraRel.Core.Localization;

namespace PelraRel._05_Loyihaviy_hujjatlar.HujjatTools.Shtamp
{
    /// <summary>Лист ва штамп параметрларини бир даврада ёзиш.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ShtampCommand : IExternalCommand
    {
        const string Title = "PelraRel - Штампни тўлдириш";
        /// <summary>
        /// Shown as the current value when the collected elements hold more than one distinct value
        /// for a parameter.
        /// </summary>
        const string Various = "(ҳар хил)";

        /// <summary>«фамилия2» каби имзо параметрларини қатордан бўлаклаш.</summary>
        static readonly Regex SignRx = new Regex(@"^(?<p>.*?)(?<n>\d+)(?<sep>[ _]*)(?<kind>должность|фамилия)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Листнинг имзо параметрлари ва лавозим калит сўзлари.</summary>
        static readonly Tuple<BuiltInParameter, string[]>[] Roles =
        {
            Tuple.Create(BuiltInParameter.SHEET_DESIGNED_BY,  new[] { "разраб", "designed" }),
            Tuple.Create(BuiltInParameter.SHEET_CHECKED_BY,   new[] { "пров",   "checked"  }),
            Tuple.Create(BuiltInParameter.SHEET_APPROVED_BY,  new[] { "утв",    "approved" }),
            Tuple.Create(BuiltInParameter.SHEET_DRAWN_BY,     new[] { "черт",   "drawn"    }),
        };

        /// <summary>
        /// Collect skips these revision parameters, so they never become rows.
        /// </summary>
        static readonly BuiltInParameter[] Excluded =
        {
            BuiltInParameter.SHEET_CURRENT_REVISION_DATE,
            BuiltInParameter.SHEET_CURRENT_REVISION,
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Ends without touching the document when the license check returns false.
            if (!LicenseGuard.Demand(GetType())) return Result.Cancelled;
            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null) return Result.Cancelled;
                Document doc = uidoc.Document;

                var sheets = HujjatRevitHelper.GetSheets(doc);
                // The first sheet is later used as the sample for RoleNames, so the command cannot
                // go on with an empty list.
                if (sheets.Count == 0)
                {
                    LTaskDialog.Show(Title, "Лойиҳада лист йўқ.");
                    return Result.Cancelled;
                }

                // Штамплар — улар жойлашган лист бўйича
                var tbByOwner = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .GroupBy(t => t.OwnerViewId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Қайси параметрлар бор
                var values = new Dictionary<string, List<string>>();   // "scope|ном" -> қийматлар
                // order keeps each scope and name pair in first-seen order, so a row is built once
                // per distinct parameter. values keeps every element's value for that pair,
                // including empty strings.
                var order = new List<Tuple<StampScope, string>>();

                // Project information is collected once, before any sheet.
                if (doc.ProjectInformation != null)
                    Collect(doc.ProjectInformation, StampScope.Project, values, order);

                foreach (ViewSheet sheet in sheets)
                {
                    Collect(sheet, StampScope.Sheet, values, order);
                    // Only title blocks whose owner view is one of the sheets are collected.
                    if (tbByOwner.TryGetValue(sheet.Id, out List<FamilyInstance> tbs))
                        foreach (FamilyInstance tb in tbs)
                            Collect(tb, StampScope.TitleBlock, values, order);
                }

                var rows = order.Select(o =>
                {
                    var vals = values[Key(o.Item1, o.Item2)];
                    // Example: values {"A","A","B"} give Various, {"A",""} also give Various
                    // because the empty string counts, and {"A","A"} give "A".
                    string cur = vals.Distinct().Count() > 1 ? Various : (vals.FirstOrDefault() ?? "");
                    return new StampRow { Scope = o.Item1, Name = o.Item2, Current = cur, NewValue = "", Values = vals };
                }).ToList();

                // Листнинг имзо параметрлари номи → лавозим калит сўзлари
                var roleNames = RoleNames(sheets[0]);
                // AddHints needs the full row list and the sheet's signature names. It sets
                // Priority, which the sort below depends on.
                AddHints(rows, roleNames);

                // Тартиб: лойиҳа, лист, штамп; ичида устуворлик, кейин табиий тартибда ном
                rows = rows.OrderBy(r => r.Scope).ThenByDescending(r => r.Priority)
                           .ThenBy(r => r.Name, NaturalComparer.Instance).ToList();

                var info = HujjatRevitHelper.ToInfos(sheets);
                var pre = HujjatRevitHelper.SelectedSheetIds(uidoc);

                List<SheetInfo> selected;
                List<StampRow> applied;
                // If the user had sheets selected before running the command, only those start
                // checked in the form. Otherwise all sheets start checked. Each SheetInfo's Tag
                // holds the sheet's ElementId.
                using (var form = new ShtampForm(info, pre.Count > 0 ? info.Where(i => pre.Contains((ElementId)i.Tag)) : info, rows))
                {
                    // A cancelled form returns before any transaction is opened.
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    selected = form.SelectedSheets;
                    applied = form.RowsToApply;
                }

                // Янги қийматларни ёзамиз. Нечта ёзилган, нечтаси ёзилмаганини санаймиз.
                int written = 0, skipped = 0, signSynced = 0;
                // All writes share one transaction, so a single undo reverts them together.
                using (var tr = new Transaction(doc, "PelraRel — Штампни тўлдириш"))
                {
                    tr.Start();

                    // Project rows are written once, whatever the number of selected sheets. A
                    // false return from SetText counts as skipped.
                    foreach (StampRow row in applied.Where(x => x.Scope == StampScope.Project))
                    {
                        if (HujjatRevitHelper.SetText(doc.ProjectInformation, row.Name, row.NewValue)) written++;
                        else skipped++;
                    }

                    foreach (SheetInfo si in selected)
                    {
                        // A tag that no longer resolves to a sheet is passed over.
                        if (!(doc.GetElement((ElementId)si.Tag) is ViewSheet sheet)) continue;
                        // tbs stays null for a sheet without title blocks, and both uses below
                        // check for that.
                        tbByOwner.TryGetValue(sheet.Id, out List<FamilyInstance> tbs);

                        foreach (StampRow row in applied)
                        {
                            if (row.Scope == StampScope.Sheet)
                            {
                                if (HujjatRevitHelper.SetText(sheet, row.Name, row.NewValue)) written++;
                                else skipped++;

                                // Листнинг имзо параметри ўзгарса — шу лавозимга мос
                                // «фамилия» параметрлари ҳам лист ва штампларда янгиланади.
                                if (roleNames.TryGetValue(row.Name, out string[] keys))
                                {
                                    // Synced surnames are counted apart from written, both on the
                                    // sheet itself and on every title block placed on it.
                                    signSynced += SyncSignature(sheet, keys, row.NewValue);
                                    if (tbs != null)
                                        foreach (FamilyInstance tb in tbs)
                                            signSynced += SyncSignature(tb, keys, row.NewValue);
                                }
                            }
                            else if (row.Scope == StampScope.TitleBlock && tbs != null)
                            {
                                // A title-block row is written to every title block on the sheet.
                                // A failed write counts as skipped only when that instance really
                                // has a parameter of that name, so title blocks lacking it are not
                                // counted.
                                foreach (FamilyInstance tb in tbs)
                                {
                                    if (HujjatRevitHelper.SetText(tb, row.Name, row.NewValue)) written++;
                                    else if (tb.GetParameters(row.Name).Count > 0) skipped++;   // параметр бор, лекин ёзилмади
                                }
                            }
                        }
                    }

                    tr.Commit();
                }

                var sb = new StringBuilder();
                sb.AppendLine("Тайёр.");
                sb.AppendLine("Листлар: " + selected.Count);
                sb.AppendLine("Ёзилган қийматлар: " + written);
                // The sync and skip lines appear only when their counts are above zero.
                if (signSynced > 0) sb.AppendLine("Штампдаги имзоларга ҳам ёзилди: " + signSynced);
                if (skipped > 0) sb.AppendLine("Ёзиб бўлмади: " + skipped);
                LTaskDialog.Show(Title, sb.ToString().TrimEnd());
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message goes back to Revit, and the error is also shown through
                // ErrorReporter.
                message = ex.Message;
                ErrorReporter.Show(Title, ex);
                return Result.Failed;
            }
        }

        /// <summary>Листдаги имзо параметрлари номи → тегишли лавозим калит сўзлари.</summary>
        static Dictionary<string, string[]> RoleNames(ViewSheet sample)
        {
            // Maps the name of each built-in signature parameter found on the sample sheet to its
            // role keywords. Lookups ignore case in the current culture, so row names from Collect
            // can be matched. Parameters that are missing or unnamed on that sheet are left out.
            var result = new Dictionary<string, string[]>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var role in Roles)
            {
                Parameter p = sample.get_Parameter(role.Item1);
                if (p != null && p.Definition != null && !string.IsNullOrWhiteSpace(p.Definition.Name))
                    result[p.Definition.Name] = role.Item2;
            }
            return result;
        }

        /// <summary>Қиймат калит сўзлардан бири билан бошланадими</summary>
        static bool Matches(string value, string[] keys)
        {
            // Trims and lowercases with the invariant culture, then compares prefixes ordinally.
            // For example, "  Пров." becomes "пров." and matches the key "пров". Null or blank
            // values never match.
            string v = (value ?? "").Trim().ToLowerInvariant();
            return v.Length > 0 && keys.Any(k => v.StartsWith(k, StringComparison.Ordinal));
        }

        /// <summary>Қаторларга устуворлик ва изоҳ қўйиш: «фамилия2» га «должность2» қиймати</summary>
        static void AddHints(List<StampRow> rows, Dictionary<string, string[]> roleNames)
        {
            // Lookup of non-project rows by scope name plus "|" plus the parameter name, used by
            // FindPair. Unlike Key, the scope here is the enum name.
            var byName = rows.Where(r => r.Scope != StampScope.Project)
                             .GroupBy(r => r.Scope + "|" + r.Name)
                             .ToDictionary(g => g.Key, g => g.First());

            foreach (StampRow row in rows)
            {
                // Example: "1_фамилия" matches with p "", n "1", sep "_" and kind "фамилия". Every
                // matching row gets priority 1.
                Match m = SignRx.Match(row.Name ?? "");
                if (m.Success)
                {
                    row.Priority = 1;
                    // A «фамилия» row takes its hint from the paired «должность» row's non-blank
                    // values, ordered from most to least frequent. For example,
                    // {"Пров","Пров","Разраб","Утв"} gives "Пров / Разраб…". A «должность» row
                    // instead gets the fixed position label.
                    if (m.Groups["kind"].Value.StartsWith("ф", StringComparison.OrdinalIgnoreCase))
                    {
                        StampRow pos = FindPair(byName, row.Scope, m, "должность");
                        if (pos != null)
                        {
                            var posVals = (pos.Values ?? new List<string>()).Where(v => !string.IsNullOrWhiteSpace(v))
                                          .Select(v => v.Trim()).GroupBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                                          .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
                            if (posVals.Count > 0)
                                row.Hint = posVals.Count == 1 ? posVals[0] : posVals[0] + " / " + posVals[1]
                                           + (posVals.Count > 2 ? "…" : "");
                        }
                    }
                    else row.Hint = "лавозим";
                }
                else if (row.Scope == StampScope.Sheet && roleNames.TryGetValue(row.Name, out string[] keys))
                {
                    // Built-in signature rows on a sheet get priority 2, which places them above
                    // the numbered signature rows in the Sheet scope.
                    row.Priority = 2;
                    // Picks the first non-project «должность» row whose collected values start
                    // with one of the role's keywords. For example, "3 должность" holding
                    // "Проверил" under the checked-by role gives the hint "→ 3-қатор фамилия".
                    StampRow sig = rows.FirstOrDefault(x =>
                        x.Scope != StampScope.Project
                        && SignRx.IsMatch(x.Name ?? "")
                        && x.Name.EndsWith("должность", StringComparison.OrdinalIgnoreCase)
                        && (x.Values ?? new List<string>()).Any(v => Matches(v, keys)));
                    row.Hint = sig == null ? ""
                        : "→ " + SignRx.Match(sig.Name).Groups["n"].Value + "-қатор фамилия";
                }
            }
        }

        /// <summary>Шу қатордаги жуфт параметр, масалан «фамилия2» учун «должность2»</summary>
        static StampRow FindPair(Dictionary<string, StampRow> byName,
                                 StampScope scope, Match m, string kind)
        {
            // Tries the separator seen in the matched name first, then space, underscore and none.
            // For "1_фамилия" the lookups are "1_должность", "1 должность", "1_должность" again,
            // then "1должность".
            string p = m.Groups["p"].Value, n = m.Groups["n"].Value;
            foreach (string sep in new[] { m.Groups["sep"].Value, " ", "_", "" })
                if (byName.TryGetValue(scope + "|" + p + n + sep + kind, out StampRow r)) return r;
            return null;
        }

        /// <summary>Лавозими калит сўзга мос қатордаги «фамилия» параметрига фамилияни ёзади.
        /// Ёзилганлар сонини қайтаради.</summary>
        static int SyncSignature(Element e, string[] keys, string surname)
        {
            if (e == null) return 0;
            int n = 0;
            // The list holds every string parameter of the element, read-only ones included. It
            // serves both as the source of «должность» parameters and as the pool searched for
            // their «фамилия» partners.
            var ps = new List<Parameter>();
            foreach (Parameter q in e.Parameters)
                if (q != null && q.Definition != null && q.StorageType == StorageType.String)
                    ps.Add(q);

            foreach (Parameter posParam in ps)
            {
                Match m = SignRx.Match(posParam.Definition.Name);
                if (!m.Success || !m.Groups["kind"].Value.StartsWith("д", StringComparison.OrdinalIgnoreCase)) continue;
                // Only «должность» parameters whose current text starts with a role keyword
                // qualify. Every qualifying one is handled, so two rows both holding "Пров" each
                // get the surname.
                if (!Matches(posParam.AsString(), keys)) continue;

                string p = m.Groups["p"].Value, num = m.Groups["n"].Value;
                // Names are compared case-insensitively. The first partner found ends the search,
                // and a read-only partner ends it with no write. Only a true return from Set is
                // counted. Example: "2 должность" = "Утв." with the approved-by keys sets "2
                // фамилия" and adds 1.
                foreach (string sep in new[] { m.Groups["sep"].Value, " ", "_", "" })
                {
                    Parameter surParam = ps.FirstOrDefault(x => string.Equals(
                        x.Definition.Name, p + num + sep + "фамилия", StringComparison.OrdinalIgnoreCase));
                    if (surParam == null) continue;
                    if (surParam.IsReadOnly) break;
                    if (surParam.Set(surname ?? string.Empty)) n++;
                    break;
                }
            }
            return n;
        }

        /// <summary>
        /// Uses the scope's integer value, for example "1|Name" for Sheet, so the same name in
        /// different scopes stays separate.
        /// </summary>
        static string Key(StampScope s, string name) { return ((int)s) + "|" + name; }

        /// <summary>Элементнинг ёзиладиган матн параметрларини ва қийматларини йиғади.</summary>
        static void Collect(Element e, StampScope scope,
                            Dictionary<string, List<string>> values,
                            List<Tuple<StampScope, string>> order)
        {
            foreach (Parameter p in e.Parameters)
            {
                // Read-only, non-text, excluded built-in and blank-named parameters are skipped,
                // so every row can in principle be written.
                if (p == null || p.Definition == null || p.IsReadOnly) continue;
                if (p.StorageType != StorageType.String) continue;
                if (p.Definition is InternalDefinition id && Excluded.Contains(id.BuiltInParameter)) continue;

                string name = p.Definition.Name;
                if (string.IsNullOrWhiteSpace(name)) continue;

                string k = Key(scope, name);
                if (!values.TryGetValue(k, out List<string> list)) { values[k] = list = new List<string>(); order.Add(Tuple.Create(scope, name)); }
                // A null value is stored as "", so it takes part in the Various check.
                list.Add(p.AsString() ?? "");
            }
        }

        sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();
            static readonly Regex Num = new Regex(@"\d+");
            public int Compare(string a, string b)
            {
                // Each digit run is left-padded with zeros to six characters before a
                // case-insensitive comparison. For example, "Row2" and "Row10" become "Row000002"
                // and "Row000010", so 2 sorts first. Runs of six or more digits stay as they are.
                string x = Num.Replace(a ?? "", mm => mm.Value.PadLeft(6, '0'));
                string y = Num.Replace(b ?? "", mm => mm.Value.PadLeft(6, '0'));
                return StringComparer.CurrentCultureIgnoreCase.Compare(x, y);
            }
        }
    }
}
