/*
 * Runs a structural check command for one kind of element. The shared Execute drives the whole
 * flow, and the three concrete commands differ only in the kind value, the element test and the
 * calculation call. It takes elements from the current selection or from an interactive pick, then
 * asks for that kind's own settings and saves them. Each element is calculated through HisobRevit,
 * and the rows are shown with the collected warnings in a result form. After OK it may write a
 * text result into each host and pass the chosen proposals to HisobRunner; cancelling any dialog
 * ends with Result.Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PelraRel._03_Armaturalash_Avtomatizatsiyasi.LiraRevit;
using DialogResult = System.Windows.Forms.DialogResult;

namespace PELRAREL.Structural.Hisob
{
    // PELRAREL.Structural.Wall (the namespace) would hide Revit's Wall here.
    using Wall = Autodesk.Revit.DB.Wall;

    /// <summary>
    /// Умумий ҳисоб коммандаси: ҳар бир конструкция учун бутунлай алоҳида,
    /// ўзининг параметрлари ва натижаларига эга команда.
    /// </summary>
    public abstract class HisobCommandBase : IExternalCommand
    {
        /// <summary>
        /// Chooses which settings are loaded and saved and the dialog titles, and turns off the
        /// missing-force warning for Devor.
        /// </summary>
        protected abstract HisobTuri Turi { get; }
        /// <summary>
        /// Used both as the interactive pick filter and to re-filter the elements, so Calculate can
        /// cast without checking the type again.
        /// </summary>
        protected abstract bool Accept(Element e);
        /// <summary>
        /// May throw; Execute turns the exception into a warning naming the element and goes on
        /// with the rest.
        /// </summary>
        protected abstract HisobRow Calculate(HisobRevit calc, Element e);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check is keyed on the concrete command type, and a refusal cancels
            // before the model is read.
            if (!PelraRel.Core.Licensing.LicenseGuard.Demand(GetType()))
                return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            string title = "PelraRel — " + HisobSettingsForm.Title(Turi);
            try
            {
                // 1) Аввал ажратиб олинган танлов
                List<Element> picked = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id)).Where(Accept).ToList();

                // 2) Танлов бўлмаса — тўғридан-тўғри ишчи банд ҳолатида элемент(лар)ни танлатамиз.
                //    Бир танлаш — битта элемент; бир нечта элемент танлаб «Готово» босилса — ҳаммаси.
                if (picked.Count == 0)
                {
                    // Filled only when nothing suitable was preselected.
                    IList<Reference> refs;
                    try
                    {
                        // The filter rejects every reference, so only whole elements that pass
                        // Accept can be picked; pressing Esc raises OperationCanceledException.
                        refs = uidoc.Selection.PickObjects(ObjectType.Element, new Filter(e => Accept(e)),
                            PelraRel.Core.Localization.Lang.T("Ҳисобланадиган элементларни танланг ва «Готово» (Finish) тугмасини босинг"));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                    // Picked elements are tested again with Accept before use.
                    picked = refs.Select(r => doc.GetElement(r)).Where(Accept).ToList();
                }
                // Neither the preselection nor the pick gave a usable element, so the command ends
                // before any dialog opens.
                if (picked.Count == 0) return Result.Cancelled;

                // 3) Бу турдаги ҳисоб ўзининг ЎЗ параметрлари билан ойнаси ochiladi
                var s = HisobSettings.Load(Turi);
                // s is replaced by form.Settings only after OK. The settings are saved before any
                // calculation, so they persist even if every element fails.
                using (var form = new HisobSettingsForm(Turi, s))
                {
                    if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                    s = form.Settings;
                }
                s.Save(Turi);

                var calc = new HisobRevit(doc, s);
                var rows = new List<HisobRow>();
                foreach (Element e in picked)
                {
                    // A failure in one element does not stop the others; its message goes into
                    // calc.Warnings, which the result form shows.
                    try { rows.Add(Calculate(calc, e)); }
                    catch (Exception ex) { calc.Warnings.Add(HisobRevit.NameOf(e) + ": " + ex.Message); }
                }
                // Every element failed, so the dialog lists at most the first 20 collected
                // warnings.
                if (rows.Count == 0)
                {
                    LiraDialog.Show(title, "Ҳисоблаб бўлмади:\n" + string.Join("\n", calc.Warnings.Take(20)));
                    return Result.Failed;
                }

                // Бирорта элементда кучлар параметрлари тўлдирилмаган бўлса — огоҳлантириш
                // (жадвалда Q=P=M=0 бўлиб қолди — нега эканлиги шунда aniq кўринади)
                if (!rows.Any(r => r.HasInput) && Turi != HisobTuri.Devor)
                    calc.Warnings.Insert(0,
                        "Ҳеч бир элементда кучлар параметрлари тўлдирилмаган. " +
                        "Аввал «Ҳисоб параметрлари» тугмасини босиб, кучларни (масалан ЛИРА'дан) ёзинг.");

                // 4) Натижалар + кейин нималар бўлиши
                using (var res = new HisobResultForm(Turi, rows, calc.Warnings))
                {
                    // Cancelling passes confirmed=false, so WriteResults returns at once and the
                    // model is not changed.
                    if (res.ShowDialog() != DialogResult.OK)
                    {
                        WriteResults(doc, rows, s, false);
                        return Result.Cancelled;
                    }
                }
                // Nothing is written unless the saved settings also have WriteResult set.
                WriteResults(doc, rows, s, true);

                // Only rows the user marked in the result form that also carry a proposal go on to
                // reinforcement; with none, the command ends as succeeded after the write.
                var selected = rows.Where(r => r.Demand.Selected && r.Demand.Proposal != null).ToList();
                if (selected.Count == 0) return Result.Succeeded;

                // 5) Танланган вариантларни армирлаб, мувофиқликни текшириб жадвал чиқариш
                return HisobRunner.Run(commandData, elements, selected, title, ref message);
            }
            catch (Exception ex)
            {
                // Revit shows message when the result is Failed; the dialog shows the same text.
                PelraRel.Core.Feedback.CrashReporter.Report(nameof(HisobCommandBase), ex, "command", false);
                message = ex.Message;
                LiraDialog.Show(title, ex.Message);
                return Result.Failed;
            }
        }

        private static void WriteResults(Document doc, List<HisobRow> rows, HisobSettings s, bool confirmed)
        {
            // Both the setting and the user's confirmation are required.
            if (!s.WriteResult || !confirmed) return;
            using (var tx = new Transaction(doc, "PelraRel: ҳисоб натижаси"))
            {
                tx.Start();
                int n = 0;
                foreach (var r in rows)
                {
                    // Only hosts that have a writable string parameter with this exact name get
                    // the text; other hosts are skipped silently.
                    Parameter p = r.Demand.Host.LookupParameter("PELRAREL_HISOB_NATIJA");
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    { p.Set(HisobRevit.ResultText(r)); n++; }
                }
                // When no host had the parameter, the transaction is rolled back, so nothing is
                // committed.
                if (n > 0) tx.Commit(); else tx.RollBack();
            }
        }

        /// <summary>
        /// Adapts a predicate to Revit's pick filter.
        /// </summary>
        private sealed class Filter : ISelectionFilter
        {
            private readonly Func<Element, bool> _f;

            public Filter(Func<Element, bool> f)
            {
                _f = f;
            }

            public bool AllowElement(Element elem) { return _f(elem); }

            /// <summary>
            /// Returning false blocks picking of faces, edges and other sub-element references.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class BalkaHisobiCommand : HisobCommandBase
    {
        protected override HisobTuri Turi { get { return HisobTuri.Balka; } }
        protected override bool Accept(Element e) { return HisobRevit.IsBeam(e); }
        /// <summary>
        /// The cast depends on Accept having accepted the element through IsBeam.
        /// </summary>
        protected override HisobRow Calculate(HisobRevit c, Element e) { return c.Beam((FamilyInstance)e); }
    }

    [Transaction(TransactionMode.Manual)]
    public class PlitaHisobiCommand : HisobCommandBase
    {
        protected override HisobTuri Turi { get { return HisobTuri.Plita; } }
        protected override bool Accept(Element e) { return HisobRevit.IsSlab(e); }
        /// <summary>
        /// The cast depends on IsSlab; the second argument fixes the entity kind used for slab
        /// calculation.
        /// </summary>
        protected override HisobRow Calculate(HisobRevit c, Element e) { return c.Slab((Floor)e, LiraEntity.Slab); }
    }

    [Transaction(TransactionMode.Manual)]
    public class DevorHisobiCommand : HisobCommandBase
    {
        protected override HisobTuri Turi { get { return HisobTuri.Devor; } }
        /// <summary>
        /// Accepts only walls whose type is WallKind.Basic; curtain and stacked walls are refused,
        /// and so are walls without a type.
        /// </summary>
        protected override bool Accept(Element e) { return e is Wall && ((Wall)e).WallType != null && ((Wall)e).WallType.Kind == WallKind.Basic; }
        protected override HisobRow Calculate(HisobRevit c, Element e) { return c.Wall((Wall)e); }
    }
}
