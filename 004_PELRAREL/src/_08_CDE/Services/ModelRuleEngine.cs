using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// СОД лойиҳасининг параметр қоидалари бўйича моделни текширади: категориядаги ҳар элементда
    /// параметр тўлдирилганми ва (берилган бўлса) қиймати намунага мосми.
    /// </summary>
    public static class ModelRuleEngine
    {
        /// <summary>Рўйхатга тушадиган муаммолар чегараси; қолганлари фақат жамида саналади.</summary>
        public const int MaxIssues = 2000;

        /// <summary>СОДдаги битта қоида. category — "OST_Walls" ёки категория номи; parameter — параметр номи ёки BuiltInParameter номи.</summary>
        public sealed class Rule
        {
            public Guid id { get; set; }
            public string name { get; set; }
            public string category { get; set; }
            public string parameter { get; set; }
            public string severity { get; set; }
            public string pattern { get; set; }
        }

        public sealed class RuleResult
        {
            public Rule Rule;
            public int Checked;
            public int Failed;
            public string Note;
        }

        public sealed class Issue
        {
            public Rule Rule;
            public ElementId Id;
            public string UniqueId;
            public string Category;
            public string Name;
            public string Message;
        }

        public sealed class Report
        {
            public List<RuleResult> Rules = new List<RuleResult>();
            public List<Issue> Issues = new List<Issue>();
            public int ElementsChecked;
            public int Errors;
            public int Warnings;
        }

        public static Report Run(Document doc, IEnumerable<Rule> rules)
        {
            var report = new Report();
            var checkedIds = new HashSet<ElementId>();
            foreach (Rule rule in rules ?? Enumerable.Empty<Rule>())
            {
                var rr = new RuleResult { Rule = rule };
                report.Rules.Add(rr);
                List<Element> elements = Elements(doc, rule.category);
                if (elements.Count == 0) { rr.Note = Core.Localization.Lang.Pick("моделда бу категория йўқ", "в модели нет этой категории"); continue; }
                Regex re = null;
                if (!string.IsNullOrWhiteSpace(rule.pattern))
                {
                    try { re = new Regex(rule.pattern, RegexOptions.CultureInvariant); }
                    catch (ArgumentException) { rr.Note = Core.Localization.Lang.Pick("намуна нотўғри: ", "неверный шаблон: ") + rule.pattern; }
                }
                bool warning = string.Equals(rule.severity, "Warning", StringComparison.OrdinalIgnoreCase);
                int noParam = 0;
                foreach (Element e in elements)
                {
                    rr.Checked++;
                    checkedIds.Add(e.Id);
                    Parameter p = Find(doc, e, rule.parameter);
                    if (p == null) noParam++;
                    string value = p == null ? null : Value(doc, p);
                    string message = null;
                    if (string.IsNullOrWhiteSpace(value))
                        message = Core.Localization.Lang.Pick("«" + rule.parameter + "» тўлдирилмаган", "«" + rule.parameter + "» не заполнен");
                    else if (re != null && !re.IsMatch(value))
                        message = Core.Localization.Lang.Pick("«" + rule.parameter + "» = «" + value + "» намунага мос эмас", "«" + rule.parameter + "» = «" + value + "» не соответствует шаблону");
                    if (message == null) continue;
                    rr.Failed++;
                    if (warning) report.Warnings++; else report.Errors++;
                    if (report.Issues.Count < MaxIssues)
                        report.Issues.Add(new Issue
                        {
                            Rule = rule, Id = e.Id, UniqueId = e.UniqueId, Category = e.Category?.Name ?? "",
                            Name = e.Name, Message = message
                        });
                }
                if (noParam == elements.Count && rr.Note == null)
                    rr.Note = Core.Localization.Lang.Pick("параметр элементларда йўқ", "параметра нет у элементов");
            }
            report.ElementsChecked = checkedIds.Count;
            return report;
        }

        private static List<Element> Elements(Document doc, string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return new List<Element>();
            if (Enum.TryParse(category.Trim(), out BuiltInCategory bic))
                return new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements().ToList();
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null && string.Equals(e.Category.Name, category.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Номи бўйича (экземпляр, сўнг тур), бўлмаса BuiltInParameter номи бўйича.</summary>
        private static Parameter Find(Document doc, Element e, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Element type = doc.GetElement(e.GetTypeId());
            Parameter p = e.LookupParameter(name) ?? type?.LookupParameter(name);
            if (p == null && Enum.TryParse(name, out BuiltInParameter bip))
            {
                p = e.get_Parameter(bip);
                if ((p == null || !p.HasValue) && type != null && type.get_Parameter(bip) is Parameter tp && tp.HasValue) p = tp;
            }
            return p;
        }

        private static string Value(Document doc, Parameter p)
        {
            if (!p.HasValue) return null;
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString();
                case StorageType.ElementId:
                    ElementId id = p.AsElementId();
                    return id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name ?? id.Value.ToString();
                default: return p.AsValueString() ?? p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
