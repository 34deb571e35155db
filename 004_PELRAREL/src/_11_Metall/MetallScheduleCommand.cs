/*
 * Builds a per-category steel schedule for the model's PelraRel steel parts and shows a dialog
 * with piece counts and mass totals. Run reads every part from SteelStorage and keeps only those
 * whose comment SteelBom classes as steel. It totals mass and count by SteelBom's order index. It
 * then finds or creates one schedule per Revit category inside a single transaction, configuring
 * new ones through Setup. Finally it reports the totals and switches the active view to the first
 * schedule it met.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace PelraRel._11_Metall
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    // Металл спецификацияси — пластина/қовурға/болт/анкер қисмлари бўйича жадвал ва
    // масса йиғиндиси. Позиция рақамлари учун аввал «Позициялаш» ишга туширилади.
    public sealed class MetallScheduleCommand : Autodesk.Revit.UI.IExternalCommand
    {
        private const string ScheduleName = "PelraRel Металл — спецификация";

        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The licence check runs before anything touches the document; a refusal ends the
            // command as Cancelled with no changes.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType())) return Autodesk.Revit.UI.Result.Cancelled;
            return Run(data.Application.ActiveUIDocument, ref message);
        }

        internal static Autodesk.Revit.UI.Result Run(Autodesk.Revit.UI.UIDocument uiDoc, ref string message)
        {
            var doc = uiDoc.Document;
            try
            {
                // An empty part list stops here with a message, before any transaction is opened.
                var steel = SteelStorage.AllParts(doc);
                if (steel.Count == 0)
                {
                    PelraRel.Core.Localization.LTaskDialog.Show(SteelUi.Title,
                        PelraRel.Core.Localization.Lang.Pick("Моделда PelraRel металл туташувлари йўқ.", "В модели нет металлических узлов PelraRel."));
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                // Жадвал ҳар бир Revit категорияси учун ажратиб яратилади, токи
                // ҳар хил категориядаги объектлар бир жадвалда аралашиб кетмасин.
                var byCategory = new System.Collections.Generic.Dictionary<int, double>();
                // Both dictionaries are keyed by SteelBom.Order, not by category id, and hold
                // running totals for the dialog. byCategory holds mass and countByOrder holds
                // pieces.
                var countByOrder = new System.Collections.Generic.Dictionary<int, int>();
                foreach (var p in steel)
                {
                    string c = SteelBom.Comment(p);
                    if (!SteelBom.IsSteel(c)) continue;
                    int order = SteelBom.Order(c);
                    // Mass comes from the part's solids through SteelShapeWriter.MassOf, so a part
                    // with no solids adds zero mass but still counts as one piece.
                    double m = SteelShapeWriter.MassOf(SteelGeom.Solids(p).Cast<Autodesk.Revit.DB.GeometryObject>());
                    byCategory[order] = (byCategory.ContainsKey(order) ? byCategory[order] : 0) + m;
                    countByOrder[order] = (countByOrder.ContainsKey(order) ? countByOrder[order] : 0) + 1;
                }

                // Distinct category ids of the steel-classed parts, in first-seen order; parts
                // with no category are dropped.
                var categories = steel
                    .Where(p => SteelBom.IsSteel(SteelBom.Comment(p)))
                    .Select(p => p.Category?.Id)
                    .Where(x => x != null)
                    .GroupBy(x => x!.Value)
                    .Select(g => g.First())
                    .ToList();

                ViewSchedule? display = null;
                var created = new System.Collections.Generic.List<string>();
                using (var t = new Transaction(doc, "PelraRel: металл спецификацияси"))
                {
                    t.Start();
                    foreach (var catId in categories)
                    {
                        var cat = Category.GetCategory(doc, catId);
                        // A category suffix is added only when more than one category is present.
                        // With a single category the schedule keeps the plain ScheduleName.
                        string name = categories.Count > 1 && cat != null
                            ? "PelraRel Металл — спецификация (" + cat.Name + ")"
                            : ScheduleName;
                        // An existing schedule with the same name is reused as is; Setup is not
                        // rerun on it and it is not listed as created.
                        var vs = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                            .FirstOrDefault(v => v.Name == name);
                        if (vs == null)
                        {
                            // Categories Revit cannot schedule are skipped only when a new
                            // schedule would be needed, so such a category yields no schedule and
                            // cannot become the displayed view.
                            if (!ViewSchedule.IsValidCategoryForSchedule(catId)) continue;
                            vs = ViewSchedule.CreateSchedule(doc, catId);
                            vs.Name = name;
                            Setup(vs);
                            created.Add(name);
                        }
                        // The first schedule found or created becomes the view opened after the
                        // dialog.
                        if (display == null) display = vs;
                    }
                    // The transaction is committed even when every schedule already existed and
                    // nothing changed.
                    t.Commit();
                }

                var sb = new System.Text.StringBuilder();
                // The order index is used directly as a position in this five-entry array: plates,
                // ribs, bolts, anchors, other.
                string[] labels = { PelraRel.Core.Localization.Lang.Pick("Пластиналар", "Пластины"),
                    PelraRel.Core.Localization.Lang.Pick("Қовурғалар", "Рёбра"), PelraRel.Core.Localization.Lang.Pick("Болтлар", "Болты"),
                    PelraRel.Core.Localization.Lang.Pick("Анкерлар", "Анкеры"), PelraRel.Core.Localization.Lang.Pick("Бошқа", "Прочее") };
                // Lines are written in ascending order index, so the dialog lists groups in the
                // array's order.
                foreach (int o in byCategory.Keys.OrderBy(x => x))
                    sb.AppendLine("• " + labels[o] + ": " + countByOrder[o] + PelraRel.Core.Localization.Lang.Pick(" дона, ", " шт., ") + SteelShapeWriter.Kg(byCategory[o]));
                sb.AppendLine(PelraRel.Core.Localization.Lang.Pick("Жами: ", "Всего: ") + SteelShapeWriter.Kg(byCategory.Values.Sum()));
                if (created.Count > 0)
                    sb.AppendLine(PelraRel.Core.Localization.Lang.Pick("\nЖадвал яратилди: ", "\nСоздана спецификация: ") + string.Join(", ", created));
                sb.AppendLine(PelraRel.Core.Localization.Lang.Pick("Позиция рақамлари учун аввал «Позициялаш»ни ишга туширинг.", "Для номеров позиций сначала запустите «Позиционировать»."));
                // The extra note appears only when SteelStorage holds proxy elements.
                if (SteelStorage.AllProxies(doc).Count > 0)
                    sb.AppendLine(PelraRel.Core.Localization.Lang.Pick("Қисмлар ADSK «КМ_Спецификация металлопроката» жадвалларига ҳам киради.", "Детали попадают и в спецификации ADSK «КМ_Спецификация металлопроката»."));
                PelraRel.Core.Localization.LTaskDialog.Show(SteelUi.Title, sb.ToString().TrimEnd());
                if (display != null)
                    uiDoc.ActiveView = display;
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception e)
            {
                // Any exception is reported and its text is handed back through message, which
                // Revit shows when the result is Failed.
                PelraRel.Core.Feedback.CrashReporter.Report("MetallScheduleCommand", e, "command", false);
                message = e.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        /// <summary>
        /// Configures a new schedule with three columns: mark, comment and count. Rows are sorted
        /// by mark, then by comment. A filter keeps only rows whose comment ends with the kilogram
        /// suffix. Turning off itemizing merges identical rows, so the count column gives the
        /// quantity per mark and description.
        /// </summary>
        private static void Setup(ViewSchedule vs)
        {
            var def = vs.Definition;
            var f1 = Add(def, Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK);
            var f2 = Add(def, Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            ScheduleField? f3 = null;
            foreach (var sf in def.GetSchedulableFields())
                if (sf.FieldType == ScheduleFieldType.Count) { f3 = def.AddField(sf); break; }
            if (f1 != null) { f1.ColumnHeading = "Поз."; def.AddSortGroupField(new ScheduleSortGroupField(f1.FieldId)); }
            if (f2 != null)
            {
                f2.ColumnHeading = PelraRel.Core.Localization.Lang.Pick("Номи, ўлчами, масса (дона)", "Наименование, размер, масса (шт.)");
                def.AddSortGroupField(new ScheduleSortGroupField(f2.FieldId));
                def.AddFilter(new ScheduleFilter(f2.FieldId, ScheduleFilterType.EndsWith, " кг"));
            }
            if (f3 != null) f3.ColumnHeading = PelraRel.Core.Localization.Lang.Pick("Сони", "Кол.");
            def.IsItemized = false;
        }

        /// <summary>
        /// Looks up the schedulable field whose parameter id matches the built-in parameter. It
        /// returns null when the schedule offers no such field, which is why Setup checks each
        /// result.
        /// </summary>
        private static ScheduleField Add(ScheduleDefinition def, BuiltInParameter bip)
        {
            var id = new Autodesk.Revit.DB.ElementId(bip);
            foreach (var sf in def.GetSchedulableFields())
                if (sf.ParameterId == id) return def.AddField(sf);
            return null!;
        }
    }
}
